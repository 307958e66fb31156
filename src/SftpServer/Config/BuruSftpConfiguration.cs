namespace Rebex.SftpServer.Config;

using System.Net;
using burusftp;
using Rebex.SftpServer.Terminal;
using Serilog.Events;
using YamlDotNet.Serialization;

/// <summary>
/// The settings of config.yaml the program itself reads: logging, user database and schema.
/// </summary>
public class RuntimeConfigOptions
{
    [YamlMember(Alias = "logging")] public LoggingOptions Logging { get; set; } = new();
    [YamlMember(Alias = "userDatabase")] public UserDatabaseOptions UserDatabase { get; set; } = new();
    [YamlMember(Alias = "schema")] public SchemaOptions Schema { get; set; } = new();
}

public class LoggingOptions
{
    public LogEventLevel Level { get; set; } = LogEventLevel.Information;
}

public class UserDatabaseOptions
{
    [YamlIgnore] public string Path => AppDataPath.UserDatabasePath;
    public UserValidationMode ValidationMode { get; set; } = UserValidationMode.Strict;
}

public class SchemaOptions
{
    public ValidationStrictness Behavior { get; set; } = ValidationStrictness.Default;
}

public enum UserValidationMode { Strict, Lenient }

public enum ValidationStrictness { Default, Strict }

/// <summary>
/// The whole of config.yaml: the runtime options and the SSH, binding, key, IP-filtering and
/// terminal sections (the FTP section is in another part of this class).
/// </summary>
public partial class BuruSftpConfiguration : RuntimeConfigOptions
{
    [YamlMember(Alias = "sshBindings")] public SshBindingConfig[] SshBindings { get; set; } = [];

    /// <summary>
    /// Host key files or folders of key files, relative to the installation folder.
    /// </summary>
    [YamlMember(Alias = "keys")] public string[] Keys { get; set; } = [];

    [YamlMember(Alias = "ssh")] public SshServerConfig SftpServerConfig { get; set; } = new();
    [YamlMember(Alias = "ipFiltering")] public IPFilteringConfig IPFiltering { get; set; } = new();
    [YamlMember(Alias = "sshShell")] public TerminalConfig Terminal { get; set; } = new();

    /// <summary>
    /// The key entries as full paths (the key loader takes files, folders and wildcards).
    /// </summary>
    [YamlIgnore] public string[] IdentityFiles => Keys.Select(AppDataPath.ResolvePath).ToArray();
}

public class SshServerConfig : IServerConfig
{
    /// <summary>
    /// Algorithm lists left out of the file mean every supported algorithm.
    /// </summary>
    public string[] Encryption { get; set; }
    public string[] HostKey { get; set; }
    public string[] Kex { get; set; }
    public string[] Mac { get; set; }
    public bool PipelineRequests { get; set; } = true;
    public string? SoftwareVersion { get; set; }
    public string? Banner { get; set; }
    public TimeSpan Timeout { get; set; } = TimeSpan.FromHours(1);
    public TimeSpan RekeyInterval { get; set; } = TimeSpan.FromHours(1);
    public long RekeyDataThreshold { get; set; } = 1L << 30;

    internal void ApplyDefaults()
    {
        Encryption ??= SshServerParameters.GetSupportedEncryptionAlgorithms();
        HostKey ??= SshServerParameters.GetSupportedHostKeyAlgorithms();
        Kex ??= SshServerParameters.GetSupportedKexAlgorithms();
        Mac ??= SshServerParameters.GetSupportedMacAlgorithms();
    }
}

/// <summary>
/// Deny rules win; with no allow rules every other address is allowed.
/// </summary>
public class IPFilteringConfig
{
    public List<IPNetwork> Allow { get; set; } = [];
    public List<IPNetwork> Deny { get; set; } = [];

    public bool Check(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        return !Deny.Any(n => n.Contains(address)) && (Allow.Count == 0 || Allow.Any(n => n.Contains(address)));
    }
}

public class TerminalConfig
{
    public ShellType? Type { get; set; }
    public bool AllowSystemAccount { get; set; }

    /// <summary>
    /// Exec requests run the commands of the aliases file; off, they run as given.
    /// </summary>
    public bool Aliases { get; set; }
    public string AliasesFile { get; set; } = "config/aliases";
}
