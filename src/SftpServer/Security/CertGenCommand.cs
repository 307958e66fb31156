using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.SftpServer.ConsoleApp.Cli;
using Spectre.Console;

namespace Rebex.SftpServer.Security;

public static class CertGenCommand
{
	/// <summary>
	/// Writes a self-signed server certificate for FTP over TLS: PEM certificate + PEM key.
	/// </summary>
	public static void HandleCertGenCliOptions(CertGenCliOptions options)
	{
		var days = options.Days == 0 ? 365 : options.Days;
		if (days < 0)
			throw new ArgumentException("The number of days must be positive.");
		var folder = Path.GetDirectoryName(Path.GetFullPath(options.CertFile))!;
		if (!Directory.Exists(folder))
			throw new ArgumentException($"Directory '{folder}' does not exist");

		var subject = options.Subject ?? EnvironmentInfo.MachineName;
		using var rsa = RSA.Create(2048);
		var request = new CertificateRequest(new X500DistinguishedName($"CN={subject}"), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
		request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
		request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
		var names = new SubjectAlternativeNameBuilder();
		if (System.Net.IPAddress.TryParse(subject, out var address))
			names.AddIpAddress(address);
		else
			names.AddDnsName(subject);
		request.CertificateExtensions.Add(names.Build());

		var now = DateTimeOffset.UtcNow;
		using var certificate = request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(days));
		var keyFile = options.KeyFile ?? Path.ChangeExtension(options.CertFile, ".key");
		File.WriteAllText(options.CertFile, certificate.ExportCertificatePem() + "\n");
		new HostPrivateKey(rsa).SaveToFile(keyFile, null, KeyFileFormat.Pkcs8);
		StdOut.Info.Print($"Generated certificate [s]CN={subject.EscapeMarkup()}[/] valid until {certificate.NotAfter:yyyy-MM-dd} and saved to [s]{options.CertFile.EscapeMarkup()}[/] (key [s]{keyFile.EscapeMarkup()}[/]).");
	}
}
