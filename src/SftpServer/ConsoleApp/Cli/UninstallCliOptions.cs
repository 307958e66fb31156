/*
 * Options for the uninstall verb, which removes this SFTP server. The verb name is a public
 * constant that other code can reference.
 */
using CommandLine;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Verb(VerbUninstallName, HelpText = "Uninstall this SFTP server, specified by installation directory.")]
	public class UninstallCliOptions : VerbOptionsBase
	{
		public const string VerbUninstallName = "uninstall";

		public override string? ManPageFileName => "burusftp-uninstall";
	}
}
