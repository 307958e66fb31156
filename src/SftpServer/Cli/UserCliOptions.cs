using Rebex.SftpServer.Cli;
using Rebex.SftpServer.Users;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Verb("user")]
	[Verb("list", HelpText = "Lists users.", Index = 1)]
	public class UserListCliOptions : VerbOptionsBase
	{
		[Option('v', "verbose", HelpText = "Show notes and paths of each user.")]
		public bool Verbose { get; set; }

		public override string? ManPageFileName => "burusftp-user-list";
	}

	[Verb("user")]
	[Verb("unlock", HelpText = "Unlocks a locked user account.", Index = 1)]
	public class UserUnlockCliOptions : VerbOptionsBase
	{
		[Value("Username", Index = 2, HelpText = "Username of the user to unlock.")]
		public required string Username { get; set; }

		public override string? ManPageFileName => "burusftp-user-unlock";
	}

	[Verb("user")]
	[Verb("update", HelpText = "Changes a user.", Index = 1)]
	public class UserUpdateCliOptions : VerbOptionsBase
	{
		/// <summary>The shell types as typed on the command line; Default clears the user's own choice.</summary>
		public enum ShellTypeExtended { Default, None, Legacy, Terminal }

		/// <summary>--lock given (<see cref="Lock"/>), with a duration (<see cref="untilAvail"/>, <see cref="untilStr"/>).</summary>
		public readonly record struct LockRequest(bool Lock, bool untilAvail, string? untilStr);

		[Value("Username", Index = 2, HelpText = "Username of the user to change.")]
		public required string Username { get; set; }

		[Option("password", HelpText = "New password; an empty one removes it.")]
		public string? Password { get; set; }

		[Option('p', HelpText = "Prompt for a new password.")]
		public bool PromptForPassword { get; set; }

		[Option("remove-password", HelpText = "Remove the user's password.")]
		public bool RemovePassword { get; set; }

		[Option("password-auth", HelpText = "Changes the 'Password authentication' value.")]
		public AuthenticationMode? PasswordAuth { get; set; }

		[Option("password-auth-mode", HelpText = PasswordAuthModeHelp)]
		public PasswordAuthMode? PasswordAuthMode { get; set; }

		[Option(UserAddCliOptions.WinAccountLongName, HelpText = "Windows (impersonation) account of the user.")]
		public string? WindowsAccount { get; set; }

		[Option("remove-win-account", HelpText = "Remove the user's Windows account.")]
		public bool RemoveWindowsAccount { get; set; }

		[SwitchArgument]
		[Option(UserAddCliOptions.ImpersonateLongName, HelpText = "Whether the user account uses an impersonation.")]
		public bool? Impersonate { get; set; }

		[SwitchArgument]
		[Option("web-admin", HelpText = "Whether the user may use the integrated Web interface.")]
		public bool? WebAdmin { get; set; }

		[Option("keys", HelpText = "Replace the user's public keys.")]
		public string[]? SetKeys { get; set; }

		[Option("add-keys", HelpText = "Public keys to add.")]
		public string[]? AddKeys { get; set; }

		[Option("remove-keys", HelpText = "Public keys to remove (key, fingerprint or key type).")]
		public string[]? RemoveKeys { get; set; }

		[Option(UserAddCliOptions.KeyAuthLongName, HelpText = "Changes the 'Key authentication' value.")]
		public AuthenticationMode? KeyAuth { get; set; }

		[Option("shell-type", HelpText = "Shell type.")]
		public ShellTypeExtended? ShellType { get; set; }

		[Option("shell-path", HelpText = "Shell path; empty for the default.")]
		public string? ShellPath { get; set; }

		[Option("shell-home", HelpText = "Shell home directory; empty for the default.")]
		public string? ShellHomeDirectory { get; set; }

		[Option("note", HelpText = "Note to this user; empty removes it.")]
		public string? Note { get; set; }

		[Option("ftp", HelpText = "Whether the user account is served by the FTP server.")]
		public OptionsBooleanValue? Ftp { get; set; }

		[SwitchArgument]
		[Option("lock", HelpText = "Lock the account, for a time span if given (e.g. 30m, 2h, 1d).")]
		public string? LockFor { get; set; }

		[Option("unlock", HelpText = "Unlock the account.")]
		public bool? Unlock { get; set; }

		public LockRequest Lock => new(LockFor != null, !string.IsNullOrWhiteSpace(LockFor), LockFor);

		public override string? ManPageFileName => "burusftp-user-update";
	}
}
