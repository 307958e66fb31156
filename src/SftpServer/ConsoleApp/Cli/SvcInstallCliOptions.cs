/*
 * Options for installing the service; this class only adds the manual page name.
 */
using CommandLine;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	public class SvcInstallCliOptions : SvcInstallCliOptionsBase
	{
		public override string? ManPageFileName => "burusftp-svc-install";
	}
}
