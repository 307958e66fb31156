namespace Rebex.SftpServer.ConsoleApp
{
	using System;
	using System.Text;
	using State;
	using Cli;
	using System.IO;
	using Licensing;
	using Rebex.BuruSftp.Shared;

	public static class IssueLicenseCommand
	{
		/// <summary>
		/// Needs either a master key file or a raw key. When both are given, the key file wins.
		/// </summary>
		public static void Execute(IssueLicenseCliOptions cliOptions)
		{
			var version = cliOptions.Version ?? ReleaseInfo.versionNumber.ToVersion();

			LicenseData license = cliOptions switch
			{
				IssueFreeCliOptions options => FreeLicense.Create(version, options.Company, options.Email, options.FirstName, options.LastName),
				IssueProCliOptions options => ProLicense.Create(version, options.Company, options.Email, cliOptions.FirstName, cliOptions.LastName, options.Machines, options.EndOfSupport ?? DateTime.Now.AddYears(1)),
				IssueTrialCliOptions options => CreateTrialLicense(version, options),
				_ => throw new NotSupportedException()
			};

			license.Issued = cliOptions.Issued ?? DateTime.Now;

			if (cliOptions.RawKey is null && cliOptions.MasterKeyFile is null)
				throw new ArgumentException();

			// Key file bytes are used as they are, while a raw key is taken as its ASCII bytes.
			var licenseKey = cliOptions.MasterKeyFile is not null ? File.ReadAllBytes(cliOptions.MasterKeyFile) : Encoding.ASCII.GetBytes(cliOptions.RawKey ?? throw new InvalidOperationException());
			var licenseText = license.Issue(licenseKey);

			// The licence is printed before the write attempt, so it is still shown when the
			// output file already exists.
			Console.WriteLine(licenseText);

			// An existing file is never overwritten. The clash is only reported on stderr.
			if (File.Exists(cliOptions.Output))
				Console.Error.WriteLine($"Unable to write license to {cliOptions.Output} - file already exists.");
			else
			{
				File.WriteAllText(cliOptions.Output, licenseText);
				Console.WriteLine($"License written to {cliOptions.Output}.");
			}
		}

		/// <summary>
		/// Valid-until defaults to today plus the standard trial duration. The one-year bypass is
		/// set only when requested.
		/// </summary>
		private static TrialLicense CreateTrialLicense(Version version, IssueTrialCliOptions options)
		{
			var trial = TrialLicense.Create(version, options.ValidUntil ?? DateTime.Today.Add(Duration.standardTrialDuration));
			if (options.BypassOneYearLimit)
				trial.BypassOneYearLimit = true;
			return trial;
		}
	}
}
