/*
 * Options for the run verb, which starts the SFTP server locally and writes startup logs to a
 * date-specified file in the console run logs folder.
 */
using CommandLine;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Verb("run", HelpText = "Run local SFTP server.")]
	public class RunCliOptions : VerbOptionsBase
	{
		public override string? ManPageFileName => "burusftp-run";
		public override StartupLogFileSetup StartupLogFileSetup => StartupLogFileSetup.CreateDateSpecified(AppDataPath.ConsoleRunLogsFolder);
	}
}
