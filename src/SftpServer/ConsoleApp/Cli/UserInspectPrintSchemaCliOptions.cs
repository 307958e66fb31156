using System;
using CommandLine;
using Rebex.SftpServer.Users;
using Rebex.SftpServer.Terminal;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	/// <summary>
	/// This is almost cropped existing infrastructure; <see cref="UserInspectCliOptions"/>.
	/// It is made only to be used for printing schema because the only param it is associated with is --print-schema
	/// and old <see cref="UserInspectCliOptions"/> requires the inspected item to always be exactly one.
	/// </summary>
	[Verb("user")]
	[Verb("inspect", HelpText = "Prints schema of user inspect and exits.", Index = 1)]
	public class UserInspectPrintSchemaCliOptions : VerbOptionsBase
	{
		/// <summary>
		/// This is required so the parser picks this class only when --print-schema is present,
		/// since both classes share the "user inspect" verb.
		/// </summary>
		[Option("print-schema", HelpText = "Prints schema of output JSON and exits.", Required = true)]
		public bool PrintSchema{ get; set; }

		/// <summary>
		/// Shares its man page with the plain inspect command.
		/// </summary>
		public override string? ManPageFileName => "burusftp-user-inspect";
		public override bool OutputRestricted => !Help;
	}
}
