/*
 * Handles the license switch. It prints the EULA text first, then the license that the container
 * reports for this installation, or an unlicensed notice when no license data was loaded.
 */
using CommandLine;
using Castle.MicroKernel;
using Spectre.Console;
using Rebex.SftpServer.Licensing;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	public class ShowLicenseCliOptions : VerbOptionsBase
	{
		[Option("license", Required = true, HelpText = "Display license and more detailed information about version.")]
		public bool ShowLicense{ get; set; }

		public override string? ManPageFileName => null;

		public void Handle(IKernel kernel)
		{
			// print license eula
			var pathToPlainLicence = AppDataPath.GetFilePath("eula.txt", null);
			var content = System.IO.File.ReadAllText(pathToPlainLicence);
			Console.WriteLine(content);

			// print more info about the license
			var installationLicenseResult = kernel.Resolve<AppLicenseResult>().LicenseLoadResult;
			var installationLicense = installationLicenseResult.LicenseData;
			if (installationLicense is null)
				ConsoleLogger.Standard.WriteLine("This product is unlicensed");
			else
				ConsoleLogger.Standard.WriteLineMarkup($"[s]{installationLicense.ToString().EscapeMarkup()}[/]");
		}
	}
}
