using System.ServiceProcess;
using Rebex.SftpServer.Util;

namespace Rebex.SftpServer.Cli
{
	[Verb("svc", HelpText = "Manage the Windows service.")]
	[Verb("install", HelpText = "Register the server as a service.", Index = 1)]
	public abstract class SvcInstallCliOptionsBase : VerbOptionsBase
	{
		[Option("user", HelpText = "Account the service runs as.")]
		public string? ServiceUser { get; set; }

		[Option("password", HelpText = "Password of the service account.")]
		public Optional<string> ServicePassword { get; set; }

		[Option("start-mode", HelpText = "How the service starts.")]
		[DefaultValueNames("automatic")]
		public ServiceStartMode StartMode { get; set; } = ServiceStartMode.Automatic;
	}

	[Verb("svc")]
	[Verb("start", HelpText = "Start the service.", Index = 1)]
	public abstract class SvcStartCliOptionsBase : VerbOptionsBase;

	[Verb("svc")]
	[Verb("stop", HelpText = "Stop the service.", Index = 1)]
	public abstract class SvcStopCliOptionsBase : VerbOptionsBase;

	[Verb("svc")]
	[Verb("restart", HelpText = "Restart the service.", Index = 1)]
	public abstract class SvcRestartCliOptionsBase : VerbOptionsBase;

	[Verb("svc")]
	[Verb("uninstall", HelpText = "Remove the service.", Index = 1)]
	public abstract class SvcUninstallCliOptionsBase : VerbOptionsBase;

	[Verb("certgen", HelpText = "Generate a self-signed certificate and its key for FTP over TLS.")]
	public abstract class CertGenCliOptionsBase : VerbOptionsBase
	{
		[Parameter("file", 0, Required = true, HelpText = "Certificate file to write (PEM).")]
		public required string CertFile { get; set; }

		[Option('k', "key", HelpText = "Key file to write (PEM). Default: the certificate file with extension .key.")]
		public string? KeyFile { get; set; }

		[Option('s', "subject", HelpText = "Host name the certificate is for. Default: this machine's name.")]
		public string? Subject { get; set; }

		[Option("days", HelpText = "Days the certificate is valid.")]
		[DefaultValueNames("365")]
		public int Days { get; set; }
	}
}
