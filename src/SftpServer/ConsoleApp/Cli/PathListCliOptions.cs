/*
 * Options for the path list subverb, which chooses the output format and can name one user whose
 * paths are listed.
 */
using CommandLine;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Verb(PathCliOptions.VerbPathName)]
	[Verb("list", HelpText = "Lists virtual/physical paths of a user.", Index = 1)]
	public class PathListCliOptions : VerbOptionsBase
	{
		[Option("format", HelpText = "Format of the printed list.")]
		public PahListOutputFormat Format{ get; set; }

		[Option('u', "username", HelpText = "Username of a user whose virtual/physical paths are to be listed.")]
		public string? Username{ get; set; }

		public override string? ManPageFileName => "burusftp-path-list";
		/// <summary>
		/// Output is restricted for normal runs and unrestricted only when help is requested.
		/// </summary>
		public override bool OutputRestricted => !Help;
	}
}
