namespace Rebex.SftpServer.Cli
{
	/// <summary>Options every verb takes.</summary>
	public abstract class VerbOptionsBase
	{
		public const string SetFileAccessStringHelpText = "File access rights: a comma-separated list of read, write, create, delete, or all / none.";
		public const string PasswordAuthModeHelp = "Password check: sftps-app (password kept by this server), windows-or-sftps or windows (Windows account).";

		[Option("no-color", HelpText = "Print without colors.")]
		public bool NoColor { get; set; }

		[Option('h', "help", HelpText = "Show help for this command.")]
		public bool Help { get; set; }

		[Option("wait-for-keypress", HelpText = "Wait for a key press before exiting.")]
		public bool WaitForKeyPress { get; set; }

		[Option("service", HelpText = "Run as a Windows service (used by the service registration).")]
		public bool RunAsService { get; set; }

		/// <summary>Prints only the command's data (no status messages).</summary>
		public virtual bool OutputRestricted => false;

		public virtual string? ManPageFileName => null;

		public virtual StartupLogFileSetup StartupLogFileSetup => StartupLogFileSetup.None;

		public void WaitForKeyPressIfRequested()
		{
			if (!WaitForKeyPress) return;
			System.Console.Error.WriteLine("Press any key to exit.");
			if (System.Console.IsInputRedirected) System.Console.In.Read();
			else System.Console.ReadKey(true);
		}
	}

	/// <summary>Stands in when the command line named no verb, so the common options still have values.</summary>
	public sealed class VerbOptionsBaseline : VerbOptionsBase;

	[Verb("help", HelpText = "Show help for a command.")]
	public class HelpCliOptions : VerbOptionsBase
	{
		[Parameter("command", 0, HelpText = "Command words, e.g. 'user add'.")]
		public string[]? Command { get; set; }
	}

	/// <summary>Windows-style <c>/?</c>.</summary>
	public class WindowsHelpCliOptions : VerbOptionsBase
	{
		[Option('?', Required = true, HelpText = "Show help.")]
		public bool WindowsHelp { get; set; }
	}
}
