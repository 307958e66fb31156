/*
 * Options for the user delete subverb. The username is a positional value that follows the user
 * and delete verbs.
 */
using CommandLine;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Verb("user")]
	[Verb("delete", HelpText = "Delete a user.", Index = 1)]
	public class UserDeleteCliOptions : VerbOptionsBase
	{
		[Value("Username", Index = 2, HelpText = "Username of deleted user.")]
		public required string Username{ get; set; }

		public override string? ManPageFileName => "burusftp-user-delete";
	}
}
