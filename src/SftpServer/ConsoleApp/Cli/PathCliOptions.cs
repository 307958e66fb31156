/*
 * Options for the path verb, which takes a user and can also take a virtual path, a physical path
 * and a file access string for that path.
 */
using CommandLine;
using System.Diagnostics.CodeAnalysis;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Verb(VerbPathName, HelpText = "Manage virtual/physical paths.")]
	public class PathCliOptions : VerbOptionsBase
	{
		public const string VerbPathName = "path";
		public const string SetFileAccessStringLongName = "fset";

		[Option('u', "username", Required = true, HelpText = "User username")]
		public required string Username { get; set; }

		[Option('v', "virt", HelpText = "Virtual path.")]
		public string? VirtualPath
		{
			get => virtualPath;
			[param: AllowNull]
			set
			{
				// Null resets the path to the root. Any other value gets a leading slash if it
				// lacks one, so "data" becomes "/data", "/data" stays as is, and an empty string
				// becomes "/".
				if (value == null)
					virtualPath = "/";
				else
					virtualPath =
						value.StartsWith('/') ? value : ("/" + value);
			}
		}

		[Option('p', "phys", HelpText = "Physical path.")]
		public string? PhysicalPath{ get; set; }
			
		[Option(SetFileAccessStringLongName, HelpText = SetFileAccessStringHelpText)]
		public string? SetFileAccessString{ get; set; }

		[Option('f', "force", HelpText = "Dont't validate the file access string changes")]
		public bool Force{ get; set; }

		public override string ManPageFileName => "burusftp-path";

		private string virtualPath = "/";
	}
}
