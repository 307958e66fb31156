using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Rebex.BuruSftp.Shared;
using Rebex.SftpServer.Security;

namespace Rebex.SftpServer.Licensing;

public enum LicenseMode
{
	Free,
	Pro,
	TrialMonth
}

public static class Duration
{
	public static readonly TimeSpan standardTrialDuration = TimeSpan.FromDays(30);
	public static readonly TimeSpan oneYear = TimeSpan.FromDays(366);
}

/// <summary>
/// A licence is lines of "Name: value" followed by a "Signature:" line over those lines.
/// </summary>
public abstract class LicenseData
{
	public const string LicenseNotFoundErrorMessage = "License file not found. This product is unlicensed.";
	protected const string DateFormat = "yyyy-MM-dd";

	public abstract LicenseMode Mode { get; }
	public Version Version { get; protected set; } = new(1, 0);
	public DateTime Issued { get; set; }
	public string? Company { get; protected set; }
	public string? Email { get; protected set; }
	public string? FirstName { get; protected set; }
	public string? LastName { get; protected set; }

	protected virtual IEnumerable<(string Name, string? Value)> Fields()
	{
		yield return ("Product", "burusftp");
		yield return ("Edition", Mode.ToString());
		yield return ("Version", Version.ToString());
		yield return ("Issued", Issued.ToString(DateFormat, CultureInfo.InvariantCulture));
		yield return ("Company", Company);
		yield return ("Email", Email);
		yield return ("FirstName", FirstName);
		yield return ("LastName", LastName);
	}

	protected virtual void Read(IReadOnlyDictionary<string, string> fields)
	{
		Version = Version.Parse(fields["Version"]);
		Issued = ParseDate(fields["Issued"]);
		Company = fields.GetValueOrDefault("Company");
		Email = fields.GetValueOrDefault("Email");
		FirstName = fields.GetValueOrDefault("FirstName");
		LastName = fields.GetValueOrDefault("LastName");
	}

	/// <summary>
	/// Returns why the licence does not hold on this machine at this time, or null.
	/// </summary>
	public virtual string? Check(string machine, DateTime now)
	{
		var program = ReleaseInfo.versionNumber.ToVersion();
		return Version.Major < program.Major ? $"The license is for version {Version.Major}, this is version {program}." : null;
	}

	protected static DateTime ParseDate(string text) => DateTime.ParseExact(text, DateFormat, CultureInfo.InvariantCulture);

	internal string Body() => string.Concat(Fields().Where(f => f.Value != null).Select(f => $"{f.Name}: {f.Value}\n"));

	/// <summary>
	/// Signs the licence with the given private key (PEM, OpenSSH or PKCS#8 DER).
	/// </summary>
	public string Issue(byte[] key)
	{
		using var privateKey = KeyLoader.Load(key);
		var body = Body();
		var data = Encoding.UTF8.GetBytes(body);
		var signature = privateKey.Algorithm switch
		{
			RSA rsa => rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
			ECDsa ecdsa => ecdsa.SignData(data, HashAlgorithmName.SHA256),
			_ => throw new NotSupportedException("Unsupported key type.")
		};
		return body + "Signature: " + Convert.ToBase64String(signature) + "\n";
	}

	internal static LicenseData Parse(IReadOnlyDictionary<string, string> fields)
	{
		LicenseData license = fields.GetValueOrDefault("Edition") switch
		{
			nameof(LicenseMode.Free) => new FreeLicense(),
			nameof(LicenseMode.Pro) => new ProLicense(),
			nameof(LicenseMode.TrialMonth) => new TrialLicense(),
			var edition => throw new FormatException($"Unknown edition '{edition}'.")
		};
		license.Read(fields);
		return license;
	}

	public override string ToString() => Body().TrimEnd('\n');
}

public sealed class FreeLicense : LicenseData
{
	public override LicenseMode Mode => LicenseMode.Free;

	public static FreeLicense Create(Version version, string? company, string? email, string? firstName, string? lastName)
		=> new() { Version = version, Company = company, Email = email, FirstName = firstName, LastName = lastName };
}

public sealed class ProLicense : LicenseData
{
	public override LicenseMode Mode => LicenseMode.Pro;
	public int Machines { get; private set; }
	public DateTime EndOfSupport { get; private set; }

	public static ProLicense Create(Version version, string company, string email, string? firstName, string? lastName, int machines, DateTime endOfSupport)
	{
		if (machines < 1)
			throw new ArgumentException("A license covers at least one machine.");
		return new() { Version = version, Company = company, Email = email, FirstName = firstName, LastName = lastName, Machines = machines, EndOfSupport = endOfSupport.Date };
	}

	protected override IEnumerable<(string Name, string? Value)> Fields() => base.Fields().Concat(new[]
	{
		("Machines", (string?)Machines.ToString(CultureInfo.InvariantCulture)),
		("EndOfSupport", EndOfSupport.ToString(DateFormat, CultureInfo.InvariantCulture))
	});

	protected override void Read(IReadOnlyDictionary<string, string> fields)
	{
		base.Read(fields);
		Machines = int.Parse(fields["Machines"], CultureInfo.InvariantCulture);
		EndOfSupport = ParseDate(fields["EndOfSupport"]);
	}

	public override string? Check(string machine, DateTime now)
		=> Machines < 1 ? "The license covers no machine." : base.Check(machine, now);
}

public sealed class TrialLicense : LicenseData
{
	public override LicenseMode Mode => LicenseMode.TrialMonth;
	public DateTime ValidUntil { get; private set; }
	public bool BypassOneYearLimit { get; set; }

	public static TrialLicense Create(Version version, DateTime validUntil) => new() { Version = version, ValidUntil = validUntil.Date };

	protected override IEnumerable<(string Name, string? Value)> Fields() => base.Fields().Concat(new[]
	{
		("ValidUntil", (string?)ValidUntil.ToString(DateFormat, CultureInfo.InvariantCulture)),
		("BypassOneYearLimit", BypassOneYearLimit ? "true" : null)
	});

	protected override void Read(IReadOnlyDictionary<string, string> fields)
	{
		base.Read(fields);
		ValidUntil = ParseDate(fields["ValidUntil"]);
		BypassOneYearLimit = fields.GetValueOrDefault("BypassOneYearLimit") == "true";
	}

	public override string? Check(string machine, DateTime now)
	{
		if (now.Date > ValidUntil)
			return $"The trial license expired on {ValidUntil.ToString(DateFormat, CultureInfo.InvariantCulture)}.";
		if (!BypassOneYearLimit && ValidUntil - Issued.Date > Duration.oneYear)
			return "The trial license is valid for more than one year.";
		return base.Check(machine, now);
	}
}
