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
			HashingAlgorithmId.SHA224 => Sha224(data),
			HashingAlgorithmId.SHA256 => SHA256.HashData(data),
			HashingAlgorithmId.SHA384 => SHA384.HashData(data),
			_ => SHA512.HashData(data),
		};
	}

	private static readonly uint[] K =
	[
		0x428a2f98, 0x71374491, 0xb5c0fbcf, 0xe9b5dba5, 0x3956c25b, 0x59f111f1, 0x923f82a4, 0xab1c5ed5, 0xd807aa98, 0x12835b01, 0x243185be, 0x550c7dc3, 0x72be5d74, 0x80deb1fe, 0x9bdc06a7, 0xc19bf174,
		0xe49b69c1, 0xefbe4786, 0x0fc19dc6, 0x240ca1cc, 0x2de92c6f, 0x4a7484aa, 0x5cb0a9dc, 0x76f988da, 0x983e5152, 0xa831c66d, 0xb00327c8, 0xbf597fc7, 0xc6e00bf3, 0xd5a79147, 0x06ca6351, 0x14292967,
		0x27b70a85, 0x2e1b2138, 0x4d2c6dfc, 0x53380d13, 0x650a7354, 0x766a0abb, 0x81c2c92e, 0x92722c85, 0xa2bfe8a1, 0xa81a664b, 0xc24b8b70, 0xc76c51a3, 0xd192e819, 0xd6990624, 0xf40e3585, 0x106aa070,
		0x19a4c116, 0x1e376c08, 0x2748774c, 0x34b0bcb5, 0x391c0cb3, 0x4ed8aa4a, 0x5b9cca4f, 0x682e6ff3, 0x748f82ee, 0x78a5636f, 0x84c87814, 0x8cc70208, 0x90befffa, 0xa4506ceb, 0xbef9a3f7, 0xc67178f2,
	];

	// SHA-224 (FIPS 180-4): SHA-256 with its own initial values, truncated to 28 bytes; .NET has none.
	private static byte[] Sha224(byte[] data)
	{
		uint[] h = [0xc1059ed8, 0x367cd507, 0x3070dd17, 0xf70e5939, 0xffc00b31, 0x68581511, 0x64f98fa7, 0xbefa4fa4];
		var len = (data.Length + 9 + 63) / 64 * 64;
		var msg = new byte[len];
		data.CopyTo(msg, 0);
		msg[data.Length] = 0x80;
		System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(msg.AsSpan(len - 8), (ulong)data.Length * 8);
		var w = new uint[64];
		for (var off = 0; off < len; off += 64)
		{
			for (var i = 0; i < 16; i++) w[i] = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(msg.AsSpan(off + i * 4));
			for (var i = 16; i < 64; i++)
				w[i] = w[i - 16] + (uint.RotateRight(w[i - 15], 7) ^ uint.RotateRight(w[i - 15], 18) ^ (w[i - 15] >> 3)) + w[i - 7] + (uint.RotateRight(w[i - 2], 17) ^ uint.RotateRight(w[i - 2], 19) ^ (w[i - 2] >> 10));
			uint a = h[0], b = h[1], c = h[2], d = h[3], e = h[4], f = h[5], g = h[6], hh = h[7];
			for (var i = 0; i < 64; i++)
			{
				var t1 = hh + (uint.RotateRight(e, 6) ^ uint.RotateRight(e, 11) ^ uint.RotateRight(e, 25)) + ((e & f) ^ (~e & g)) + K[i] + w[i];
				var t2 = (uint.RotateRight(a, 2) ^ uint.RotateRight(a, 13) ^ uint.RotateRight(a, 22)) + ((a & b) ^ (a & c) ^ (b & c));
				(hh, g, f, e, d, c, b, a) = (g, f, e, d + t1, c, b, a, t1 + t2);
			}

			h[0] += a; h[1] += b; h[2] += c; h[3] += d; h[4] += e; h[5] += f; h[6] += g; h[7] += hh;
		}

		var result = new byte[28];
		for (var i = 0; i < 7; i++) System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(i * 4), h[i]);
		return result;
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
