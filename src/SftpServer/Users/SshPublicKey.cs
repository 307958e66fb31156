using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using LiteDB;
using Rebex.SftpServer.ConsoleApp.Cli;

namespace Rebex.SftpServer;

/// <summary>
/// An SSH public key as OpenSSH writes it: algorithm name, key blob (RFC 4253 wire form) and comment.
/// </summary>
public class SshPublicKey
{
	public SshPublicKey() { }

	public SshPublicKey(byte[] blob, string? comment)
	{
		Blob = blob;
		Comment = comment;
		var (name, bits) = Inspect(blob);
		Algorithm = name;
		BitLength = bits;
	}

	public string Algorithm { get; set; } = "";
	public byte[] Blob { get; set; } = [];
	public string? Comment { get; set; }
	public int BitLength { get; set; }

	[BsonIgnore] public string algorithm => Algorithm;
	[BsonIgnore] public int bitLength => BitLength;

	public string GetBase64Parameter() => Convert.ToBase64String(Blob);

	public string fingerprint(bool withPrefix) => (withPrefix ? "SHA256:" : "") + Convert.ToBase64String(SHA256.HashData(Blob)).TrimEnd('=');

	public string GetFingerprint(bool withPrefix) => fingerprint(withPrefix);

	/// <summary>
	/// Short form for messages: algorithm, SHA-256 fingerprint and comment (when asked for).
	/// </summary>
	public string PublicKeyToString(bool withComment) => $"{Algorithm} {fingerprint(true)}" + (withComment && !string.IsNullOrEmpty(Comment) ? $" ({Comment})" : "");

	public bool isEquivalent(SshPublicKey other) => Blob.AsSpan().SequenceEqual(other.Blob);

	public bool isKeyType(SshPublicKeyAlgorithm type) => new HostKeyInfo(HostKeyInfo.ToHostKeyAlgorithm(Algorithm)).IsEqual(type);

	private static (string Name, int Bits) Inspect(byte[] blob)
	{
		var pos = 0;
		ReadOnlySpan<byte> Next()
		{
			var len = (int)BinaryPrimitives.ReadUInt32BigEndian(blob.AsSpan(pos));
			var s = blob.AsSpan(pos + 4, len);
			pos += 4 + len;
			return s;
		}

		static int Bits(ReadOnlySpan<byte> mpint)
		{
			mpint = mpint.TrimStart((byte)0);
			return mpint.Length == 0 ? 0 : (mpint.Length - 1) * 8 + (32 - BitOperations.LeadingZeroCount(mpint[0]));
		}

		var name = Encoding.ASCII.GetString(Next());
		var fields = new List<byte[]>();
		while (pos < blob.Length) fields.Add(Next().ToArray());
		var bits = (name, fields.Count) switch
		{
			("ssh-rsa", 2) => Bits(fields[1]),
			("ssh-dss", 4) => Bits(fields[0]),
			("ssh-ed25519", 1) when fields[0].Length == 32 => 256,
			("ecdsa-sha2-nistp256" or "ecdsa-sha2-nistp384" or "ecdsa-sha2-nistp521", 2) => int.Parse(name[^3..]),
			_ => throw new FormatException("Unsupported or malformed key '" + name + "'."),
		};
		return (name, bits);
	}
}

/// <summary>
/// Reads OpenSSH public keys: single lines ("type base64 [comment]", or a bare base-64 blob) and authorized_keys files.
/// </summary>
public static class PublicKeys
{
	public static Parsed<SshPublicKey> tryParseOpenSsh(string? line)
	{
		if (string.IsNullOrWhiteSpace(line)) return Parsed<SshPublicKey>.Error("Empty key.");
		var parts = line.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
		// an authorized_keys line may start with options, so the key is the first "type base64" pair that decodes
		for (var i = 0; i < parts.Length; i++)
		{
			var key = tryBlob(parts[i], null);
			if (key != null && i == 0) return Parsed<SshPublicKey>.Ok(withComment(key, parts, 1));
			if (i + 1 < parts.Length && (key = tryBlob(parts[i + 1], parts[i])) != null) return Parsed<SshPublicKey>.Ok(withComment(key, parts, i + 2));
		}

		return Parsed<SshPublicKey>.Error("Could not parse public key '" + line.Trim() + "'.");
	}

	private static SshPublicKey withComment(SshPublicKey key, string[] parts, int from)
	{
		key.Comment = from < parts.Length ? string.Join(' ', parts[from..]) : null;
		return key;
	}

	private static SshPublicKey? tryBlob(string base64, string? expectedType)
	{
		try
		{
			var key = new SshPublicKey(Convert.FromBase64String(base64), null);
			return expectedType == null || key.Algorithm == expectedType ? key : null;
		}
		catch (Exception e) when (e is FormatException or ArgumentException)
		{
			return null;
		}
	}

	public static SshPublicKey[] parseKeys(byte[] data)
	{
		var lines = Encoding.UTF8.GetString(data).Split('\n');
		var keys = new List<SshPublicKey>();
		for (var i = 0; i < lines.Length; i++)
		{
			var line = lines[i].Trim();
			if (line.Length == 0 || line.StartsWith('#')) continue;
			var parsed = tryParseOpenSsh(line);
			parsed.throwIfError(m => new ArgumentException(lines.Length > 1 ? $"Line {i + 1}: {m}" : m));
			keys.Add(parsed.expectValue());
		}

		if (keys.Count == 0) throw new ArgumentException("No public key found.");
		return keys.ToArray();
	}

	public static SshPublicKey[] loadKeys(string path) => parseKeys(File.ReadAllBytes(path));
}

/// <summary>
/// Host key algorithm of a key, as the SSH layer names it.
/// </summary>
public class HostKeyInfo(SshHostKeyAlgorithm algorithm)
{
	public SshHostKeyAlgorithm Algorithm { get; } = algorithm;

	public static SshHostKeyAlgorithm ToHostKeyAlgorithm(string name) => name switch
	{
		"ssh-rsa" => SshHostKeyAlgorithm.RSA,
		"ssh-dss" => SshHostKeyAlgorithm.DSS,
		"ssh-ed25519" => SshHostKeyAlgorithm.ED25519,
		"ecdsa-sha2-nistp256" => SshHostKeyAlgorithm.ECDsaNistP256,
		"ecdsa-sha2-nistp384" => SshHostKeyAlgorithm.ECDsaNistP384,
		"ecdsa-sha2-nistp521" => SshHostKeyAlgorithm.ECDsaNistP521,
		_ => throw new NotSupportedException("Unsupported key algorithm '" + name + "'."),
	};
}

/// <summary>
/// A value or an error message.
/// </summary>
public readonly struct Parsed<T>
{
	private readonly T? value;
	private readonly string? error;

	private Parsed(T? value, string? error) => (this.value, this.error) = (value, error);

	public static Parsed<T> Ok(T value) => new(value, null);
	public static Parsed<T> Error(string message) => new(default, message);

	public void throwIfError(Func<string, Exception> toException)
	{
		if (error != null) throw toException(error);
	}

	public T expectValue() => error == null ? value! : throw new InvalidOperationException(error);

	public T orThrow(Func<string, Exception> toException)
	{
		throwIfError(toException);
		return value!;
	}
}
