using CommandLine;
using System.Diagnostics.CodeAnalysis;
using Rebex.SftpServer.Users;
using Rebex.SftpServer.Terminal;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	/// <summary>
	/// Stacked verbs give the command "user add". The username is the positional value at Index 2,
	/// after both verb words.
	/// </summary>
	[Verb("user")]
	[Verb("add", HelpText = "Add a user. The user marked [DEFAULT] is added by default.", Index = 1)]
	public class UserAddCliOptions : VerbOptionsBase
	{
		/// <summary>
		/// These option names are public constants so other code can refer to them by name rather
		/// than by repeated literals.
		/// </summary>
		public const string PasswordLongName = "password";
		public const string PasswordHashLongName = "password-hash";
		public const char PromptForPasswordShortName = 'p';
		public const string WinAccountLongName = "win-account";
		public const string PasswordAuthLongName = "password-auth";
		public const string KeyAuthLongName = "key-auth";
		public const string ImpersonateLongName = "impersonate";

		public override string? ManPageFileName => "burusftp-user-add";

		[Value("Username", Index = 2, HelpText = "Username of added user.")]
		public required string Username{ get; set; }

		/// <summary>
		/// The "default" value name labels the default in help output.
		/// </summary>
		[Option("ftp", HelpText = "Value whether the user account is enabled to be served from the FTP server.")]
		[DefaultValueNames("default")]
		public OptionsBooleanValue FtpEnabled{ get; set; }

		/// <summary>
		/// This properties is exponated because it is used to check whether this option was set in 'viewmodels',
		/// it is convenient for it to have null value by default.
		/// It is being command line named as <see cref="ImpersonateLongName"/>.
		/// </summary>
		[SwitchArgument]
		[Option(ImpersonateLongName, HelpText = "Value whether the user account uses an impersonation.")]
		public bool? Impersonate{ get; set; }

		[Option("note", HelpText = "Note to this user.")]
		public string? Note{ get; set; }
			
		/// <summary>
		/// A password given this way, a prompt via -p, and a password hash are separate options.
		/// Nothing in this class stops them being combined.
		/// </summary>
		[Option(PasswordLongName, HelpText = "Password to assign to added user.")]
		public string? Password{ get; set; }

		/// <summary>
		/// The short name is 'p', which is taken from a constant shared with other code.
		/// </summary>
		[Option(PromptForPasswordShortName, HelpText = "Prompt for a password.")]
		public bool PromptForPassword{ get; set; }

		/// <summary>
		/// Null means the option was not given, as distinct from any explicit mode.
		/// </summary>
		[Option(PasswordAuthLongName, HelpText = "Changes 'Password authentication' value. Setting this will disable password auth to internalauth.dat")]
		public AuthenticationMode? PasswordAuth{ get; set; }

		[Option("password-auth-mode", HelpText = PasswordAuthModeHelp)]
		public PasswordAuthMode? PasswordAuthMode{ get; set; }
			
		[Option(PasswordHashLongName, HelpText = "A hash of a password. Setting this will disable clear text password to internalauth.dat")]
		public string? PasswordHash{ get; set; }

		/// <summary>
		/// Null means not given, so the current key authentication value can be left unchanged.
		/// </summary>
		[Option(KeyAuthLongName, HelpText = "Changes the 'Key authentication' value.")]
		public AuthenticationMode? KeyAuth{ get; set; }

		/// <summary>
		/// Accepts several values.
		/// </summary>
		[Option("keys", HelpText = "Keys to be added to 'public key' auth item.")]
		public string[]? Keys{ get; set; }

		[Option("read-only", Required = false, HelpText = "Changes whether the user will be Read-only.")]
		public bool ReadOnly{ get; set; }

		[Option("root-dir", Required = false, HelpText = "Root directory of user.")]
		public string? RootDirectory{ get; set; }
			
		/// <summary>
		/// Shares its long name and help text with the path verb, so both commands spell the option
		/// the same way.
		/// </summary>
		[Option(PathCliOptions.SetFileAccessStringLongName, HelpText = SetFileAccessStringHelpText)]
		public string? SetFileAccessString{ get; set; }

		// shell

		[Option("shell-type", HelpText = "Shell type.")]
		public ShellType? ShellType{ get; set; }
			
		/// <summary>
		/// This shell option and the others in this group stay null when not given.
		/// </summary>
		[Option("shell-home", HelpText = "Shell home directory.")]
		public string? ShellHomeDirectory{ get; set; }
			
		[Option("shell-path", HelpText = "Shell path. Replaces the default last login time message (or last login attempt message).")]
		public string? ShellPath{ get; set; }
			
		/// <summary>
		/// This properties is exponated because it is used to check whether this option was set in 'viewmodels',
		/// it is convenient for it to have null value by default.
		/// It is being command line named as 'web-admin'.
		/// </summary>
		[SwitchArgument]
		[Option("web-admin", HelpText = "Value whether the user account is enabled to serve the integrated Web interface.")]
		public bool? WebAdmin{ get; set; }

		/// <summary>
		/// This is a plain string with no check against the impersonate switch.
		/// </summary>
		[Option(WinAccountLongName, Required = false, HelpText = "Windows (impersonation) account of user.")]
		public string? WinAccount{ get; set; }
	}
}
