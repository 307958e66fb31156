/*
 * Defines a license-check verb that finds a license file in an installation directory and ends the
 * process with an unlicensed exit code if the file is missing or invalid. Handle tries the
 * license-info path first, then the plain license path, and passes the first existing file to
 * CheckLicense. ExitWithNotValidLicense logs the error and exits.
 */
using CommandLine;
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Verb("__license", HelpText = "Verify license")]
	[Verb("check", HelpText = "Does a license check using the specified installation dir", Index = 1)]
	public class LicenseCheckCliOptions : VerbOptionsBase
	{
		[Option("installation-path", Required = true, HelpText = "Path to a directory with license file (licenseinfo.txt).")]
		public string? InstallationPath{ get; set; }

		public override string? ManPageFileName => null;

		public void Handle()
		{
			var pathToCheckedInstallationPath = InstallationPath ?? AppDataPath.InstallationDirectory;

			var pathToEulaInDirectory = AppDataPath.GetPathToLicenseInfo(pathToCheckedInstallationPath);
			if (File.Exists(pathToEulaInDirectory))
			{
				CheckLicense(pathToEulaInDirectory);
				return;
			}

			var pathToPlainLicenseFile = AppDataPath.GetPathToPlainLicenseInfo(pathToCheckedInstallationPath);
			if (File.Exists(pathToPlainLicenseFile))
			{
				CheckLicense(pathToPlainLicenseFile);
				return;
			}

			ExitWithNotValidLicense(Licensing.LicenseData.LicenseNotFoundErrorMessage);
		}

		private void CheckLicense(string licenseFilePath)
		{
			// The result depends on the machine name and the current UTC time passed here, so the
			// same file can pass on one host or day and fail on another.
			var licenseData = LicenseLoader.Import(licenseFilePath, EnvironmentInfo.MachineName, Clock.UtcNow);
			if (licenseData.IsValid)
				return;

			ExitWithNotValidLicense(licenseData.ValidationError);
		}

		[System.Diagnostics.CodeAnalysis.DoesNotReturn]
		private void ExitWithNotValidLicense(string errorMessage)
		{
			ConsoleLogger.Error.WriteError(errorMessage);
			ProgramExitHandler.ExitWithError(ExitCode.UnlicensedError, null);
		}
	}
}
