using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Rebex.SftpServer.Security;

public enum AsymmetricKeyAlgorithmName
{
	ECDSA,
	RSA
}

public enum KeyFileFormat
{
	OpenSsh,
	Pkcs8
}

/// <summary>
/// An RSA or ECDSA private key, as host keys and licence keys are.
/// </summary>
public sealed class HostPrivateKey : IDisposable
{
	public HostPrivateKey(AsymmetricAlgorithm algorithm)
	{
		if (algorithm is not (RSA or ECDsa))
			throw new NotSupportedException($"Unsupported key type {algorithm.GetType().Name}.");
		Algorithm = algorithm;
	}

	public AsymmetricAlgorithm Algorithm { get; }

	public string Fingerprint => "SHA256:" + Convert.ToBase64String(SHA256.HashData(OpenSshKey.PublicBlob(Algorithm))).TrimEnd('=');

	public void SaveToFile(string path, string? password, KeyFileFormat format)
	{
		var text = format switch
		{
			KeyFileFormat.OpenSsh when password is null => OpenSshKey.Write(Algorithm),
			KeyFileFormat.OpenSsh => throw new NotSupportedException("Encrypted OpenSSH keys are not supported."),
			_ when password is null => Algorithm.ExportPkcs8PrivateKeyPem(),
			_ => Algorithm.ExportEncryptedPkcs8PrivateKeyPem(password, new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 100_000))
		};
		File.WriteAllText(path, text);
		if (!OperatingSystem.IsWindows())
			File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
	}

	public string Enquote(bool withFingerprint)
		=> $"'{KeyAlgorithm.GetAlgorithmName(this, true)}{(withFingerprint ? " " + Fingerprint : "")}'";

	public void Dispose() => Algorithm.Dispose();
}

public static class KeyAlgorithm
{
	public static string GetAlgorithmName(HostPrivateKey key, bool withSize)
	{
		var name = OpenSshKey.KeyType(key.Algorithm);
		return withSize ? $"{name} ({key.Algorithm.KeySize}-bit)" : name;
	}
}

/// <summary>
/// The OpenSSH private key format ("openssh-key-v1", unencrypted), as ssh-keygen reads and writes it.
/// </summary>
internal static class OpenSshKey
{
	private const string Header = "-----BEGIN OPENSSH PRIVATE KEY-----";
	private const string Footer = "-----END OPENSSH PRIVATE KEY-----";
	private static readonly byte[] Magic = Encoding.ASCII.GetBytes("openssh-key-v1\0");

	public static bool IsOpenSsh(string text) => text.Contains(Header, StringComparison.Ordinal);

	public static string KeyType(AsymmetricAlgorithm key) => key is RSA ? "ssh-rsa" : "ecdsa-sha2-" + CurveName(key.KeySize);

	private static string CurveName(int size) => size is 256 or 384 or 521 ? "nistp" + size : throw new NotSupportedException($"Unsupported ECDSA key size {size}.");

	private static ECCurve Curve(string name) => name switch
	{
		"nistp256" => ECCurve.NamedCurves.nistP256,
		"nistp384" => ECCurve.NamedCurves.nistP384,
		"nistp521" => ECCurve.NamedCurves.nistP521,
		_ => throw new NotSupportedException($"Unsupported curve {name}.")
	};

	public static byte[] PublicBlob(AsymmetricAlgorithm key)
	{
		var w = new SshWriter();
		w.String(KeyType(key));
		if (key is RSA rsa)
		{
			var p = rsa.ExportParameters(false);
			w.Mpint(p.Exponent!);
			w.Mpint(p.Modulus!);
		}
		else
		{
			var p = ((ECDsa)key).ExportParameters(false);
			w.String(CurveName(key.KeySize));
			w.String(Point(p.Q));
		}
		return w.ToArray();
	}

	private static byte[] Point(ECPoint q) => [0x04, .. q.X!, .. q.Y!];

	public static string Write(AsymmetricAlgorithm key)
	{
		var w = new SshWriter();
		var check = (uint)RandomNumberGenerator.GetInt32(int.MaxValue);
		w.UInt32(check);
		w.UInt32(check);
		w.String(KeyType(key));
		if (key is RSA rsa)
		{
			var p = rsa.ExportParameters(true);
			foreach (var part in new[] { p.Modulus, p.Exponent, p.D, p.InverseQ, p.P, p.Q })
				w.Mpint(part!);
		}
		else
		{
			var p = ((ECDsa)key).ExportParameters(true);
			w.String(CurveName(key.KeySize));
			w.String(Point(p.Q));
			w.Mpint(p.D!);
		}
		w.String("");
		for (byte pad = 1; w.Length % 8 != 0; pad++)
			w.Byte(pad);

		var file = new SshWriter();
		file.Raw(Magic);
		file.String("none");
		file.String("none");
		file.String("");
		file.UInt32(1);
		file.String(PublicBlob(key));
		file.String(w.ToArray());
		var base64 = Convert.ToBase64String(file.ToArray());
		var lines = Enumerable.Range(0, (base64.Length + 69) / 70).Select(i => base64.Substring(i * 70, Math.Min(70, base64.Length - i * 70)));
		return Header + "\n" + string.Join("\n", lines) + "\n" + Footer + "\n";
	}

	public static AsymmetricAlgorithm Read(string text)
	{
		var start = text.IndexOf(Header, StringComparison.Ordinal) + Header.Length;
		var end = text.IndexOf(Footer, start, StringComparison.Ordinal);
		if (end < 0)
			throw new FormatException("Truncated OpenSSH private key.");
		var r = new SshReader(Convert.FromBase64String(text[start..end]));
		if (!r.Raw(Magic.Length).SequenceEqual(Magic))
			throw new FormatException("Not an OpenSSH private key.");
		if (r.Text() != "none")
			throw new NotSupportedException("Encrypted OpenSSH keys are not supported.");
		r.Text();
		r.Bytes();
		if (r.UInt32() != 1)
			throw new NotSupportedException("OpenSSH key files holding several keys are not supported.");
		r.Bytes();
		var k = new SshReader(r.Bytes());
		if (k.UInt32() != k.UInt32())
			throw new FormatException("Damaged OpenSSH private key.");
		var type = k.Text();
		if (type == "ssh-rsa")
		{
			var (n, e, d, iqmp, p, q) = (k.Mpint(), k.Mpint(), k.Mpint(), k.Mpint(), k.Mpint(), k.Mpint());
			var half = (n.Length + 1) / 2;
			var rsa = RSA.Create();
			rsa.ImportParameters(new RSAParameters
			{
				Modulus = n, Exponent = e, D = Pad(d, n.Length), P = Pad(p, half), Q = Pad(q, half), InverseQ = Pad(iqmp, half),
				DP = Pad(Mod(d, p), half), DQ = Pad(Mod(d, q), half)
			});
			return rsa;
		}
		if (type.StartsWith("ecdsa-sha2-", StringComparison.Ordinal))
		{
			var curve = Curve(k.Text());
			var point = k.Bytes();
			var d = k.Mpint();
			var size = (point.Length - 1) / 2;
			var ecdsa = ECDsa.Create();
			ecdsa.ImportParameters(new ECParameters
			{
				Curve = curve, D = Pad(d, size), Q = new ECPoint { X = point[1..(size + 1)], Y = point[(size + 1)..] }
			});
			return ecdsa;
		}
		throw new NotSupportedException($"Unsupported key type {type}.");
	}

	private static byte[] Mod(byte[] d, byte[] prime)
		=> (new BigInteger(d, true, true) % (new BigInteger(prime, true, true) - 1)).ToByteArray(true, true);

	private static byte[] Pad(byte[] value, int length)
		=> value.Length >= length ? value[^length..] : [.. new byte[length - value.Length], .. value];

	private sealed class SshWriter
	{
		private readonly MemoryStream _stream = new();
		public long Length => _stream.Length;
		public void Raw(byte[] data) => _stream.Write(data);
		public void Byte(byte value) => _stream.WriteByte(value);
		public void UInt32(uint value) => Raw([(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value]);
		public void String(byte[] data) { UInt32((uint)data.Length); Raw(data); }
		public void String(string text) => String(Encoding.UTF8.GetBytes(text));
		public void Mpint(byte[] unsigned)
		{
			var trimmed = unsigned.SkipWhile(b => b == 0).ToArray();
			String(trimmed.Length > 0 && trimmed[0] >= 0x80 ? [0, .. trimmed] : trimmed);
		}
		public byte[] ToArray() => _stream.ToArray();
	}

	private sealed class SshReader(byte[] data)
	{
		private int _pos;
		public byte[] Raw(int count)
		{
			if (count < 0 || _pos + count > data.Length)
				throw new FormatException("Damaged OpenSSH private key.");
			_pos += count;
			return data[(_pos - count).._pos];
		}
		public uint UInt32() { var b = Raw(4); return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]); }
		public byte[] Bytes() => Raw(checked((int)UInt32()));
		public string Text() => Encoding.UTF8.GetString(Bytes());
		public byte[] Mpint() => Bytes().SkipWhile(b => b == 0).ToArray();
	}
}
