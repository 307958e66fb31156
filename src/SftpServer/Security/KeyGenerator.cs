using System.Security.Cryptography;
using System.Text;
using Spectre.Console;

namespace Rebex.SftpServer.Security;

public static class KeyGenerator
{
	/// <summary>
	/// The host keys the SSH server can serve, one file each.
	/// </summary>
	private static readonly (string File, AsymmetricKeyAlgorithmName Algorithm, int Size)[] DefaultKeys =
	{
		("rsa.key", AsymmetricKeyAlgorithmName.RSA, 3072),
		("ecdsa-nistp256.key", AsymmetricKeyAlgorithmName.ECDSA, 256),
		("ecdsa-nistp384.key", AsymmetricKeyAlgorithmName.ECDSA, 384),
		("ecdsa-nistp521.key", AsymmetricKeyAlgorithmName.ECDSA, 521)
	};

	/// <summary>
	/// A size of 0 takes the algorithm's default (ECDSA 256, RSA 3072).
	/// </summary>
	public static HostPrivateKey GenerateKey(ref AsymmetricKeyAlgorithmName algorithm, ref int size)
	{
		if (algorithm == AsymmetricKeyAlgorithmName.ECDSA)
		{
			size = size == 0 ? 256 : size;
			var curve = size switch
			{
				256 => ECCurve.NamedCurves.nistP256,
				384 => ECCurve.NamedCurves.nistP384,
				521 => ECCurve.NamedCurves.nistP521,
				_ => throw new ArgumentException($"Unsupported ECDSA key size {size}: use 256, 384 or 521.")
			};
			return new HostPrivateKey(ECDsa.Create(curve));
		}

		size = size == 0 ? 3072 : size;
		if (size < 2048 || size > 16384 || size % 8 != 0)
			throw new ArgumentException($"Unsupported RSA key size {size}: use a multiple of 8 from 2048 to 16384.");
		return new HostPrivateKey(RSA.Create(size));
	}

	public static void GenerateAllKeys(string folder, bool replace)
	{
		Directory.CreateDirectory(folder);
		foreach (var (file, defaultAlgorithm, defaultSize) in DefaultKeys)
		{
			var path = Path.Combine(folder, file);
			if (!replace && File.Exists(path))
				continue;
			var (algorithm, size) = (defaultAlgorithm, defaultSize);
			using var key = GenerateKey(ref algorithm, ref size);
			key.SaveToFile(path, null, KeyFileFormat.OpenSsh);
			StdOut.Info.Print($"Generated [s]{KeyAlgorithm.GetAlgorithmName(key, true).EscapeMarkup()}[/] private SSH key and saved to [s]{path.EscapeMarkup()}[/].");
		}
	}
}

public static class KeysUi
{
	public static void GenerateKeys(string folder, bool replaceExisting) => KeyGenerator.GenerateAllKeys(folder, replaceExisting);
}

public sealed record KeyFileList(string[] Files)
{
	public bool Any => Files.Length > 0;
}

public static class KeyUtils
{
	/// <summary>
	/// Files in the folder (or matching a wildcard pattern) that start as a PEM/OpenSSH private key.
	/// </summary>
	public static KeyFileList GetKeyFiles(string folderOrPattern)
	{
		var (folder, pattern) = Directory.Exists(folderOrPattern)
			? (folderOrPattern, "*")
			: (Path.GetDirectoryName(Path.GetFullPath(folderOrPattern))!, Path.GetFileName(folderOrPattern));
		var files = Directory.Exists(folder) ? Directory.GetFiles(folder, pattern).Where(IsPrivateKeyFile).Order().ToArray() : [];
		return new KeyFileList(files);
	}

	private static bool IsPrivateKeyFile(string path)
	{
		using var reader = new StreamReader(path, Encoding.ASCII);
		var line = reader.ReadLine();
		return line != null && line.StartsWith("-----BEGIN ", StringComparison.Ordinal) && line.EndsWith("PRIVATE KEY-----", StringComparison.Ordinal);
	}
}

public sealed record KeyFileEntry(HostPrivateKey Key, string Path);

public sealed record LoadedKeyFile(IReadOnlyList<KeyFileEntry> Keys);

public static class KeyLoader
{
	/// <summary>
	/// Loads a key file, every key file of a folder, or the key files a wildcard pattern matches.
	/// </summary>
	public static LoadedKeyFile LoadFile(string path)
	{
		var files = Directory.Exists(path) || path.IndexOfAny(['*', '?']) >= 0 ? KeyUtils.GetKeyFiles(path).Files : [path];
		return new LoadedKeyFile(files.Select(f => new KeyFileEntry(Load(File.ReadAllBytes(f)), f)).ToArray());
	}

	/// <summary>
	/// Reads an OpenSSH or PEM (PKCS#1, PKCS#8, SEC1) private key, or a PKCS#8 DER one.
	/// </summary>
	public static HostPrivateKey Load(byte[] data)
	{
		var text = Encoding.ASCII.GetString(data);
		if (OpenSshKey.IsOpenSsh(text))
			return new HostPrivateKey(OpenSshKey.Read(text));

		var pem = text.Contains("-----BEGIN ", StringComparison.Ordinal);
		AsymmetricAlgorithm[] candidates = [RSA.Create(), ECDsa.Create()];
		foreach (var key in candidates)
		{
			try
			{
				if (pem)
					key.ImportFromPem(text);
				else
					key.ImportPkcs8PrivateKey(data, out _);
				_ = key is RSA rsa ? rsa.ExportParameters(true).D : ((ECDsa)key).ExportParameters(true).D;
				return new HostPrivateKey(key);
			}
			catch (Exception e) when (e is ArgumentException or CryptographicException)
			{
				key.Dispose();
			}
		}
		throw new FormatException("The data is not a supported RSA or ECDSA private key.");
	}
}

public sealed class KeyPairs
{
	private readonly HashSet<string> _algorithms = new();

	public List<ServerKeyPair> Pairs { get; } = new();

	/// <summary>
	/// One host key per algorithm; a second key of the same algorithm is refused.
	/// </summary>
	public bool Add(HostPrivateKey key, out string? error)
	{
		var name = KeyAlgorithm.GetAlgorithmName(key, false);
		if (!_algorithms.Add(name))
		{
			error = $"another {name} key is already in use";
			return false;
		}
		Pairs.Add(new ServerKeyPair(key.Algorithm));
		error = null;
		return true;
	}
}
