/*
 * Options for deleting a user's public keys. Keys can be selected by comment, fingerprint, key
 * file or key type. Force skips validation, and the help text warns that deleting without a
 * specified key removes all of them.
 */
using CommandLine;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Verb("user")]
	[Verb("key", HelpText = "Manages user public keys", Index = 1)]
	[Verb("delete", HelpText = "Delete user public key.", Index = 2)]
	public class UserKeyDeleteCliOptions : VerbOptionsBase
	{
		[Option('c', "comment", HelpText = "Value of user comment.")]
		public string? Comment{ get; set; }

		[Option('f', "force", HelpText = "Prevent validation – if public key is not specified, shell deletes all public keys.")]
		public bool Force{ get; set; }

		[Option('F', "fingerprint", HelpText = "Value of fingerprint.")]
		public string? Fingerprint{ get; set; }

		[Option('i', "file", HelpText = "Path to a public key file.")]
		public string? FilePath{ get; set; }

		/// <summary>
		/// Nullable, so an omitted option stays null instead of defaulting to the enum's zero
		/// value.
		/// </summary>
		[Option('t', "type", HelpText = "Type of a key to delete. Options: rsa, dsa, dss, ies, ecdsa, ecdsa256, ecdsa384, ecdsa521")]
		public SshPublicKeyAlgorithm? Type { get; set; }

		/// <summary>
		/// Unlike the add subverb, the username is optional here.
		/// </summary>
		[Option('u', "username", HelpText = "Username of a user.")]
		public string? Username{ get; set; }

		public override string? ManPageFileName => "burusftp-user-key-delete";
	}
}
