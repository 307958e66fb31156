/*
 * Declares the install command's options. Each long option name is kept in a public constant, and
 * the Option attributes read those same constants. All options are optional, so anything left out
 * keeps its default value.
 */
using Rebex.SftpServer.Cli;
using Rebex.SftpServer.Services;

namespace Rebex.SftpServer.ConsoleApp.Cli;

[Verb(VerbInstallName)]
public class InstallCliOptions : VerbOptionsBase
{
    /// <summary>
    /// The Verb attribute on the class reads this constant.
    /// </summary>
    public const string VerbInstallName = "install";
    public const string SilentLongName = "silent";
    public const string UpgradeLongName = "upgrade";
    public const string TrialKeyLongName = "trial-key";
    public const string ResumeSshLongName = "resume-ssh";
    public const string ResumeWaLongName = "resume-wa";
    public const string SshPortLongName = "ssh-port";
    public const string WebAdminLongName = "web-admin";

    public override string ManPageFileName => "burusftp-install";

    /// <summary>
    ///     If set, the installation will avoid user prompts (e.g., for trial start/continue)
    ///     and roll back any changes it already made.
    /// </summary>
    [Option(SilentLongName, Required = false)]
    public bool Silent { get; set; }

    [Option(UpgradeLongName, Required = false)]
    public bool Upgrade { get; set; }

    [Option(TrialKeyLongName, Required = false)]
    public string? TrialKey { get; set; }

    [Option(ResumeSshLongName, Required = false)]
    public bool ResumeSsh { get; set; }

    [Option(ResumeWaLongName, Required = false)]
    public bool ResumeWa { get; set; }

    /// <summary>
    /// Stays zero when the option is not given.
    /// </summary>
    [Option(SshPortLongName, Required = false)]
    public int SshPort { get; set; }

    /// <summary>
    /// Defaults to true, so leaving the option out still leaves it on. The attribute marks it as
    /// deprecated.
    /// </summary>
    [Option(WebAdminLongName, Required = false)]
    [Deprecated]
    public bool WebAdmin { get; set; } = true;
}
