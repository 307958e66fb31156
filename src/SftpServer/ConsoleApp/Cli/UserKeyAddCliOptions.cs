/*
 * Options for adding a public key to a user. The key is given either as a key file path or as a
 * base64 string, with an optional comment.
 */
using CommandLine;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Verb("user")]
	[Verb("key", HelpText = "Manages user public keys", Index = 1)]
	[Verb("add", HelpText = "Add user public key.", Index = 2)]
	public class UserKeyAddCliOptions : VerbOptionsBase
	{
		[Option('c', "comment", HelpText = "Value of comment of a public key.")]
		public string? Comment{ get; set; }

		/// <summary>
		/// The parser requires this option, and because the property is declared required, object
		/// initializers must also set it.
		/// </summary>
		[Option('u', "username", Required = true, HelpText = "Username of particular user.")]
		public required string Username{ get; set; }

		[Option('f', "file", HelpText = "Path to a key file.")]
		public string? File{ get; set; }

		[Option('i', "key", HelpText = "Value of a public key as base64-encoded string.")]
		public string? Key{ get; set; }

		public override string? ManPageFileName => "burusftp-user-key-add";
	}
}
