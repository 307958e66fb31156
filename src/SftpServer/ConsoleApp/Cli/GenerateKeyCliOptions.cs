using Rebex.SftpServer.Cli;
using Rebex.SftpServer.Services;
using Rebex.SftpServer.Util;

namespace Rebex.SftpServer.ConsoleApp.Cli;

/// <summary>
///     Base class for key-generation options to enable polymorphic behaviour of subcommands.
/// </summary>
[Verb("keygen")]
public abstract class GenerateKeyCliOptions : VerbOptionsBase
{
    /// <summary>
    /// The man page is shared by every keygen subcommand.
    /// </summary>
    public override string ManPageFileName => "burusftp-keygen";
}

/// <summary>
///     Subcommand options for generating a basic set of host keys with default settings.
/// </summary>
public sealed class GenerateAllKeysCliOptions : GenerateKeyCliOptions
{
    [Parameter("path", 0, Required = false)] public string? Path { get; set; }

    /// <summary>
    /// Required, so this subcommand is selected only when --all is passed.
    /// </summary>
    [Option("all", Required = true)] public bool All { get; set; }
}

/// <summary>
///     Subcommand options for generating a single host key with configurable parameters.
/// </summary>
public sealed class GenerateSingleKeyCliOptions : GenerateKeyCliOptions
{
    [Parameter("keyfile", 0, Required = true)]
    public required string KeyFile { get; set; }

    /// <summary>
    /// Left unset, this stays at the enum's default value.
    /// </summary>
    [Option('t', "type")]
    public AsymmetricKeyAlgorithmName Algorithm { get; set; }

    /// <summary>
    ///     Only used by RSA.
    /// </summary>
    [Option('b', "bits")]
    public int KeySize { get; set; }

    [Option('c', "curve")]
    public EcdsaCurve? Curve { get; set; }

    /// <summary>
    /// Each value equals the curve size in bits, for example nistp384 = 384.
    /// </summary>
    public enum EcdsaCurve
    {
        nistp256 = 256,
        nistp384 = 384,
        nistp521 = 521
    }
}
