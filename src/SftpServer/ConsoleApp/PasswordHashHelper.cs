namespace Rebex.SftpServer.ConsoleApp
{
	using System;
	using System.Text.RegularExpressions;
	using Config;
	using Rebex.Security.Cryptography;
	using Cli;

	public static class PasswordHashHelper
	{
		public const string saltFirst = "salt-first";
		public const string passwordFirst = "password-first";

		/// <summary>
		/// Only the start is anchored and matching ignores case. The hex groups also accept 'x' so
		/// a 0x prefix passes here, and real hex validity is checked later.
		/// </summary>
		private static readonly Regex passwordHashRegex = new Regex("^(salt-first|password-first),([\\da-fx]+),([\\da-fx]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// Returns an error message, or null on success with the proposition set. On any error the
		/// proposition stays null, and null input throws.
		/// </summary>
		public static string? ParsePasswordHashCliOption(string? s, out PasswordProposition? proposition)
		{
			if (s == null)
				throw new ArgumentNullException(nameof(s));

			proposition = null;

			var match = passwordHashRegex.Match(s);
			if (!match.Success)
			{
				return "Invalid password hash format - expected <salt-first|password-first>,<password hash hex>,<salt hex>, e.g. 'salt-first,0xabc...,0xabc...'";
			}

			SaltOrder saltOrder;
			// The value is lowercased so case-insensitive matches hit the constants. The default
			// case is unreachable because the regex allows only these two words.
			switch (match.Groups[1].Value.ToLowerInvariant())
			{
				case saltFirst: saltOrder = SaltOrder.SaltFirst; break;
				case passwordFirst: saltOrder = SaltOrder.PasswordFirst; break;
				default: throw new InvalidOperationException();
			}

			if (!Rfc3548.TryFromBase16(match.Groups[2].Value, out var passwordHash))
				return "Password hash is not a hex string.";

			if (!Rfc3548.TryFromBase16(match.Groups[3].Value, out var salt))
				return "Salt is not a hex string.";

			// The algorithm is inferred from the decoded byte length, e.g. 64 hex digits give 32
			// bytes, which means SHA256.
			var hashingAlgorithmId = DetectHash(passwordHash);
			if (!hashingAlgorithmId.HasValue)
				return "Size of hash does not match to any known hashing algorithms.";

			proposition = new PasswordProposition(passwordHash, hashingAlgorithmId.Value, salt, saltOrder);

			return null;
		}

		/// <summary>
		/// Each length maps to exactly one algorithm. Any other length gives null.
		/// </summary>
		private static HashingAlgorithmId? DetectHash(byte[] hash)
		{
			switch (hash.Length)
			{
				case 16: return HashingAlgorithmId.MD5;              // 128 bits
				case 20: return HashingAlgorithmId.SHA1;             // 160 bits
				case 28: return HashingAlgorithmId.SHA224;           // 224 bits
				case 32: return HashingAlgorithmId.SHA256;           // 256 bits
				case 48: return HashingAlgorithmId.SHA384;           // 384 bits
				case 64: return HashingAlgorithmId.SHA512;           // 512 bits
				default: return null;
			}
		}

	}
}
