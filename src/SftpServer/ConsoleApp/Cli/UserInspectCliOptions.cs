/*
 * Options for the user inspect subverb. It takes the username as a positional value and an
 * optional query that narrows the JSON output.
 */
using CommandLine;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Verb("user")]
	[Verb("inspect", HelpText = "Shows user information.", Index = 1)]
	public class UserInspectCliOptions : VerbOptionsBase
	{
		[Value("username", Index = 2, HelpText = "Username to be inspected.")]
		public required string Username{ get; set; }

		[Option("query", HelpText = "Query for json output. Only [FIELD] and [FIELD].[PROP] queries are supported right now.")]
		public string? Query{ get; set; }

		public override string? ManPageFileName => "burusftp-user-inspect";
		/// <summary>
		/// Output is restricted for normal runs and unrestricted only when help is requested.
		/// </summary>
		public override bool OutputRestricted => !Help;
	}
}
