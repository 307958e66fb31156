using System.Security.Cryptography;
using System.Text;

namespace Rebex.SftpServer;

public enum HashingAlgorithmId { MD5, SHA1, SHA224, SHA256, SHA384, SHA512 }

public enum SaltOrder { SaltFirst, PasswordFirst }

/// <summary>
/// A salted password hash: Hash = H(salt + password) or H(password + salt), password as UTF-8.
/// </summary>
public class PasswordProposition
{
	public PasswordProposition() { }

	public PasswordProposition(byte[] hash, HashingAlgorithmId algorithm, byte[] salt, SaltOrder saltOrder)
	{
		Hash = hash;
		Algorithm = algorithm;
		Salt = salt;
		SaltOrder = saltOrder;
	}

	public byte[] Hash { get; set; } = [];
	public HashingAlgorithmId Algorithm { get; set; }
	public byte[] Salt { get; set; } = [];
	public SaltOrder SaltOrder { get; set; }

	public static PasswordProposition Create(string password)
	{
		var salt = RandomNumberGenerator.GetBytes(16);
		return new PasswordProposition(Compute(password, HashingAlgorithmId.SHA512, salt, SaltOrder.SaltFirst), HashingAlgorithmId.SHA512, salt, SaltOrder.SaltFirst);
	}

	public bool Verify(string password) => CryptographicOperations.FixedTimeEquals(Compute(password, Algorithm, Salt, SaltOrder), Hash);

	private static byte[] Compute(string password, HashingAlgorithmId algorithm, byte[] salt, SaltOrder order)
	{
		var pw = Encoding.UTF8.GetBytes(password);
		var data = order == SaltOrder.SaltFirst ? [.. salt, .. pw] : (byte[])[.. pw, .. salt];
		return algorithm switch
		{
			HashingAlgorithmId.MD5 => MD5.HashData(data),
			HashingAlgorithmId.SHA1 => SHA1.HashData(data),
			HashingAlgorithmId.SHA224 => Org.BouncyCastle.Security.DigestUtilities.CalculateDigest("SHA-224", data),
			HashingAlgorithmId.SHA256 => SHA256.HashData(data),
			HashingAlgorithmId.SHA384 => SHA384.HashData(data),
			_ => SHA512.HashData(data),
		};
	}
}

public static class Rfc3548
{
	/// <summary>
	/// Decodes hex (base16) with an optional 0x prefix; false for odd length or non-hex digits.
	/// </summary>
	public static bool TryFromBase16(string s, out byte[] bytes)
	{
		if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..];
		try
		{
			bytes = Convert.FromHexString(s);
			return true;
		}
		catch (FormatException)
		{
			bytes = [];
			return false;
		}
	}
}
