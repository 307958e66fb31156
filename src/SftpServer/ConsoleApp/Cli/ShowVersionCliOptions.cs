/*
 * Options for the version switch, which shows the version and exits; this verb has no manual page.
 */
using CommandLine;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	public class ShowVersionCliOptions : VerbOptionsBase
	{
		[Option("version", Required = true, HelpText = "Display version and exit.")]
		public bool ShowVersion{ get; set; }

		public override string? ManPageFileName => null;
	}
}
