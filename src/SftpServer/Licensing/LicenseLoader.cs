using System.Security.Cryptography;
using System.Text;

namespace Rebex.SftpServer.Licensing;

public sealed class LicenseLoadResult
{
	public LicenseLoadResult(LicenseData? licenseData, string? validationError)
	{
		LicenseData = licenseData;
		ValidationError = validationError;
	}

	/// <summary>
	/// The licence whose signature holds (it may still be expired), or null.
	/// </summary>
	public LicenseData? LicenseData { get; }
	public string? ValidationError { get; }
	public bool IsValid => ValidationError is null;

	/// <summary>
	/// The edition in force: null when unlicensed.
	/// </summary>
	public LicenseMode? xjhki => IsValid ? LicenseData?.Mode : null;
}

public static class LicenseLoader
{
	/// <summary>
	/// The only key licences are checked against; its private key is kept by the licence issuer alone.
	/// </summary>
	private const string PublicKeyPem = """
		-----BEGIN PUBLIC KEY-----
		MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEjudjBoXcZEdLZoGzB6m3wO1anced
		PDWL9SCmPeCa9BtOdq7I839QEqB/1RCeTt3RytkLoOpmgHt71hZtcEwckQ==
		-----END PUBLIC KEY-----
		""";

	public static LicenseLoadResult Import(string path, string machine, DateTime now)
	{
		if (!File.Exists(path))
			return new(null, LicenseData.LicenseNotFoundErrorMessage);

		var lines = File.ReadAllText(path).Replace("\r", "").Split('\n');
		var signatureLine = Array.FindIndex(lines, l => l.StartsWith("Signature: ", StringComparison.Ordinal));
		if (signatureLine < 0)
			return new(null, $"The license file '{path}' is not signed.");

		var head = lines[..signatureLine];
		var body = string.Concat(head.Select(l => l + "\n"));
		if (!Verify(Encoding.UTF8.GetBytes(body), lines[signatureLine].Substring("Signature: ".Length).Trim()))
			return new(null, $"The license in '{path}' has an invalid signature.");

		LicenseData license;
		try
		{
			license = LicenseData.Parse(head.Where(l => l.Contains(": ")).Select(l => l.Split(": ", 2))
				.ToDictionary(p => p[0], p => p[1]));
		}
		catch (Exception e) when (e is FormatException or KeyNotFoundException or ArgumentException or OverflowException)
		{
			return new(null, $"The license in '{path}' is not readable: {e.Message}");
		}
		return new(license, license.Check(machine, now));
	}

	private static bool Verify(byte[] data, string signature)
	{
		using var key = ECDsa.Create();
		key.ImportFromPem(PublicKeyPem);
		try
		{
			return key.VerifyData(data, Convert.FromBase64String(signature), HashAlgorithmName.SHA256);
		}
		catch (FormatException)
		{
			return false;
		}
	}
}

/// <summary>
/// The licence of this installation, read from the data folder.
/// </summary>
public class AppLicenseResult
{
	public AppLicenseResult() : this(AppDataPath.LicenseFilePath) { }

	public AppLicenseResult(string path)
	{
		LicenseLoadResult = LicenseLoader.Import(path, EnvironmentInfo.MachineName, Clock.UtcNow);
	}

	public LicenseLoadResult LicenseLoadResult { get; }
}

public sealed class InvalidLicenseEventArgs : EventArgs
{
	public InvalidLicenseEventArgs(string licenseError) => LicenseError = licenseError;
	public string LicenseError { get; }
}

public interface ILicenseProvider
{
	event EventHandler<InvalidLicenseEventArgs>? InvalidLicense;
	void ValidateLicense();
}

/// <summary>
/// Checks the licence at start and then hourly, so an expiring licence stops a running server.
/// </summary>
public sealed class LicenseProvider : ILicenseProvider, IDisposable
{
	private readonly LicenseLoadResult _result;
	private Timer? _timer;

	public LicenseProvider(AppLicenseResult license) => _result = license.LicenseLoadResult;

	public event EventHandler<InvalidLicenseEventArgs>? InvalidLicense;

	public void ValidateLicense()
	{
		Check();
		_timer ??= new Timer(_ => Check(), null, TimeSpan.FromHours(1), TimeSpan.FromHours(1));
	}

	private void Check()
	{
		var error = _result.ValidationError ?? _result.LicenseData!.Check(EnvironmentInfo.MachineName, Clock.UtcNow);
		if (error is null)
			return;
		var handler = InvalidLicense ?? throw new InvalidOperationException(error);
		handler(this, new InvalidLicenseEventArgs(error));
	}

	public void Dispose() => _timer?.Dispose();
}

public class LicenseManager
{
	private readonly AppLicenseResult _license;

	public LicenseManager(AppLicenseResult license) => _license = license;

	/// <summary>
	/// Setup goes on without a licence; only running the server needs one.
	/// </summary>
	public bool Verify()
	{
		var result = _license.LicenseLoadResult;
		if (!result.IsValid)
			Serilog.Log.Warning("{Error} The server will not run until a valid license is installed.", result.ValidationError);
		return result.IsValid;
	}
}
