// Stands in for the file-server library's settings (Rebex.Net.Servers: ServerSettings, SshServerParameters,
// ServerOptions, ServerLogLevel, FileServerProtocol, ServerKeyPair); the SSH algorithms are those of
// Microsoft.DevTunnels.Ssh.
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Algorithms;
using Microsoft.DevTunnels.Ssh.Messages;
using Rebex.Net;
using Rebex.Security.Cryptography;

namespace Rebex.Net.Servers;

/// <summary>What a bound endpoint serves. 5 and 6 are the FTP listeners (FileServer.Ftp.cs).</summary>
public enum FileServerProtocol { Sftp = 1, Shell = 2, Tunneling = 3, Ftp = 5, FtpImplicitTls = 6 }

public enum ServerLogLevel { Off = 0, Error = 1, Info = 2, Debug = 3, Verbose = 4 }

public class ServerOptions
{
    public ServerLogLevel LogLevel { get; set; } = ServerLogLevel.Info;
}

public class ServerSettings
{
    public SshServerParameters SshParameters { get; set; } = new();
    /// <summary>Lets the SFTP server answer pipelined requests.</summary>
    public bool Features { get; set; }
    /// <summary>Seconds between keep-alive requests to an idle client; 0 sends none.</summary>
    public int KeepAliveInterval { get; set; }
    public string? Banner { get; set; }
    /// <summary>Seconds a session may stay without traffic before it is closed; 0 never closes it.</summary>
    public int SessionTimeout { get; set; }
    public int RekeyTimeout { get; set; } = 3600;
    public long RekeyDataThreshold { get; set; }
    public Encoding AuthenticationEncoding { get; set; } = new UTF8Encoding(false);
    public Encoding CommandEncoding { get; set; } = new UTF8Encoding(false);
}

public class SshServerParameters
{
    private static readonly EncryptionAlgorithm?[] Encryptions =
        { SshAlgorithms.Encryption.Aes256Gcm, SshAlgorithms.Encryption.Aes256Ctr, SshAlgorithms.Encryption.Aes256Cbc };
    private static readonly PublicKeyAlgorithm?[] HostKeys =
    {
        SshAlgorithms.PublicKey.RsaWithSha512, SshAlgorithms.PublicKey.RsaWithSha256, SshAlgorithms.PublicKey.ECDsaSha2Nistp256,
        SshAlgorithms.PublicKey.ECDsaSha2Nistp384, SshAlgorithms.PublicKey.ECDsaSha2Nistp521,
    };
    private static readonly KeyExchangeAlgorithm?[] Kexes =
    {
        SshAlgorithms.KeyExchange.EcdhNistp521, SshAlgorithms.KeyExchange.EcdhNistp384, SshAlgorithms.KeyExchange.EcdhNistp256,
        SshAlgorithms.KeyExchange.DHGroup16Sha512, SshAlgorithms.KeyExchange.DHGroup14Sha256,
    };
    private static readonly HmacAlgorithm?[] Macs =
    {
        SshAlgorithms.Hmac.HmacSha512Etm, SshAlgorithms.Hmac.HmacSha256Etm, SshAlgorithms.Hmac.HmacSha512, SshAlgorithms.Hmac.HmacSha256,
    };

    // Written by the project through reflection; the text after "SSH-2.0-" in the identification line.
#pragma warning disable CS0649
    private string? SoftwareVersion;
#pragma warning restore CS0649
    private string[] _encryption = Names(Encryptions), _hostKey = Names(HostKeys), _kex = Names(Kexes), _mac = Names(Macs);

    public SshEncryptionAlgorithm EncryptionAlgorithms { get; set; } = SshEncryptionAlgorithm.Any;
    public SshHostKeyAlgorithm HostKeyAlgorithms { get; set; } = SshHostKeyAlgorithm.Any;
    public SshKeyExchangeAlgorithm KeyExchangeAlgorithms { get; set; } = SshKeyExchangeAlgorithm.Any;
    public SshMacAlgorithm MacAlgorithms { get; set; } = SshMacAlgorithm.Any;
    public int MaximumDiffieHellmanKeySize { get; set; } = 8192;

    public static string[] GetSupportedEncryptionAlgorithms() => Names(Encryptions);
    public static string[] GetSupportedHostKeyAlgorithms() => Names(HostKeys);
    public static string[] GetSupportedKexAlgorithms() => Names(Kexes);
    public static string[] GetSupportedMacAlgorithms() => Names(Macs);

    /// <summary>Keeps the supported names in the given order; unsupported names are left out.</summary>
    public void SetEncryptionAlgorithms(params string[] names) => _encryption = Pick(names, Encryptions, "encryption");
    public void SetHostKeyAlgorithms(params string[] names) => _hostKey = Pick(names, HostKeys, "host key");
    public void SetKexAlgorithms(params string[] names) => _kex = Pick(names, Kexes, "key exchange");
    public void SetMacAlgorithms(params string[] names) => _mac = Pick(names, Macs, "MAC");

    /// <summary>
    /// The transport keeps one identification line per process in a read-only static; a set SoftwareVersion
    /// replaces it (before the next connection's version exchange).
    /// </summary>
    internal void ApplySoftwareVersion()
    {
        if (SoftwareVersion == null || SshSession.LocalVersion.ToString() == "SSH-2.0-" + SoftwareVersion)
            return;
        if (!SshVersionInfo.TryParse("SSH-2.0-" + SoftwareVersion, out var version))
            throw new ArgumentException($"Invalid SSH software version '{SoftwareVersion}' (expected name_version).");
        var field = typeof(SshSession).GetField("<LocalVersion>k__BackingField", BindingFlags.Static | BindingFlags.NonPublic)!;
        var setter = new DynamicMethod("SetLocalVersion", null, new[] { typeof(SshVersionInfo) }, typeof(SshSession).Module, true);
        var il = setter.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Stsfld, field);
        il.Emit(OpCodes.Ret);
        setter.Invoke(null, new object[] { version });
    }

    internal SshSessionConfiguration CreateConfiguration(long rekeyDataThreshold)
    {
        var config = new SshSessionConfiguration(useSecurity: true, enableCompression: false, enableReconnect: false);
        // The transport re-exchanges keys after this many bytes (its setting is internal); it has no time-based rekey.
        if (rekeyDataThreshold > 0)
            typeof(SshSessionConfiguration).GetProperty("KeyRotationThreshold", BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(config, (int)Math.Min(rekeyDataThreshold, int.MaxValue));
        config.AuthenticationMethods.Clear();
        config.AuthenticationMethods.Add(AuthenticationMethods.PublicKey);
        config.AuthenticationMethods.Add(AuthenticationMethods.Password);
        Fill(config.EncryptionAlgorithms, _encryption, Encryptions, EncryptionAlgorithms != SshEncryptionAlgorithm.None);
        // The transport offers only the algorithms a host key is there for; the same list checks client keys, of
        // every supported type whatever the host-key list holds.
        Fill(config.PublicKeyAlgorithms, _hostKey, HostKeys, HostKeyAlgorithms != SshHostKeyAlgorithm.None);
        PublicKeyAlgorithm[] clientKeys = [.. config.PublicKeyAlgorithms.Select(a => new ClientKeyAlgorithm(a!, a!.KeyAlgorithmName)),
            .. Names(HostKeys).Except(_hostKey).Select(name => HostKeys.First(a => a?.Name == name)!).Select(a => new ClientKeyAlgorithm(a, a.KeyAlgorithmName + "@client")),
            new ClientKeyAlgorithm(new Ed25519KeyAlgorithm(), "ssh-ed25519")];
        config.PublicKeyAlgorithms.Clear();
        foreach (var algorithm in clientKeys)
            config.PublicKeyAlgorithms.Add(algorithm);
        foreach (var name in UnverifiableKeyAlgorithm.Names)
            config.PublicKeyAlgorithms.Add(new UnverifiableKeyAlgorithm(name));
        // Diffie-Hellman groups are 2048 (group 14) and 4096 (group 16) bits.
        var kex = _kex.Where(n => !n.StartsWith("diffie-hellman", StringComparison.Ordinal)
            || MaximumDiffieHellmanKeySize >= (n.Contains("group16") ? 4096 : 2048)).ToArray();
        Fill(config.KeyExchangeAlgorithms, kex, Kexes, KeyExchangeAlgorithms != SshKeyExchangeAlgorithm.None);
        Fill(config.HmacAlgorithms, _mac, Macs, MacAlgorithms != SshMacAlgorithm.None);
        return config;
    }

    private static void Fill<T>(ICollection<T?> target, string[] names, T?[] known, bool enabled) where T : SshAlgorithm
    {
        target.Clear();
        foreach (var name in enabled ? names : Array.Empty<string>())
            target.Add(known.First(a => a?.Name == name));
        if (target.Count == 0)
            throw new InvalidOperationException("No SSH algorithm of a family is enabled.");
    }

    private static string[] Names<T>(T?[] algorithms) where T : SshAlgorithm =>
        algorithms.Where(a => a is { IsAvailable: true }).Select(a => a!.Name).ToArray();

    private static string[] Pick<T>(string[] names, T?[] known, string family) where T : SshAlgorithm
    {
        var supported = Names(known);
        var picked = names.Where(supported.Contains).Distinct().ToArray();
        return picked.Length != 0 ? picked : throw new ArgumentException($"None of the SSH {family} algorithms is supported: {string.Join(", ", names)}.");
    }
}

/// <summary>A host key the server proves its identity with (RSA or ECDSA, with its private part).</summary>
public class ServerKeyPair
{
    public ServerKeyPair(AsymmetricAlgorithm privateKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        KeyPair = SshKeyPairs.FromPrivateKey(privateKey);
    }

    internal IKeyPair KeyPair { get; }
}
