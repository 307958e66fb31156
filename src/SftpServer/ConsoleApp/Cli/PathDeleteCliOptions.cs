/*
 * Options for the path delete subverb, which takes the user and the virtual path to remove.
 */
using CommandLine;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Verb(PathCliOptions.VerbPathName)]
	[Verb("delete", HelpText = "Delete user virtual/physical path.", Index = 1)]
	public class PathDeleteCliOptions : VerbOptionsBase
	{
		[Option('u', "username", Required = true, HelpText = "User username")]
		public required string Username{ get; set; }

		[Option('v', "virt", HelpText = "Virtual path.")]
		public string? VirtualPath
		{
			get => virtualPath;
			set
			{
				// Normalizes the same way as the path verb: null becomes "/", and "a/b" is stored
				// as "/a/b".
				if (value == null)
					virtualPath = "/";
				else
					virtualPath =
						value.StartsWith('/') ? value : ("/" + value);
			}
		}

		public override string? ManPageFileName => "burusftp-path-delete";

		private string virtualPath = "/";
	}
}
