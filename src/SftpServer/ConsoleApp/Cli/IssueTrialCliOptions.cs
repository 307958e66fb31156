/*
 * Declares three license-issuing commands that share __issue as the verb at index 0 and differ by
 * the verb at index 1: trial, free or pro. Each adds its own options to the shared license
 * options. Free and pro both take company and email, but only pro requires them.
 */
using Rebex.SftpServer.Services;

namespace Rebex.SftpServer.ConsoleApp.Cli;

[Verb("__issue", Index = 0)]
[Verb("trial", Index = 1)]
public class IssueTrialCliOptions : IssueLicenseCliOptions
{
    #region Trial properties

    /// <summary>
    /// Unlike Issued, this binds to DateTime directly, with no yyyy-MM-dd string wrapper.
    /// </summary>
    [Option("valid-until")] public DateTime? ValidUntil { get; set; }

    [Option("bypass-one-year-limit")] public bool BypassOneYearLimit { get; set; }

    #endregion
}

[Verb("__issue", Index = 0)]
[Verb("free", Index = 1)]
public class IssueFreeCliOptions : IssueLicenseCliOptions
{
    #region License for Company/Pro version properties

    [Option("company")] public string? Company { get; set; }

    [Option("email")] public string? Email { get; set; }

    #endregion
}

[Verb("__issue", Index = 0)]
[Verb("pro", Index = 1)]
public class IssueProCliOptions : IssueLicenseCliOptions
{
    #region License for Company/Pro version properties

    /// <summary>
    /// Pro requires company and email, whereas the free variant leaves them optional.
    /// </summary>
    [Option("company", Required = true)] public required string Company { get; set; }

    [Option("email", Required = true)] public required string Email { get; set; }

    /// <summary>
    /// Has no option attribute, so it is set only through EndOfSupportString.
    /// </summary>
    public DateTime? EndOfSupport { get; set; }

    [Option("end-of-support", Required = false)]
    public string? EndOfSupportString
    {
        get => EndOfSupport?.ToString("yyyy-MM-dd");
        // Uses the same exact yyyy-MM-dd parse as IssuedString, and null clears the value.
        set => EndOfSupport = value != null
            ? DateTime.ParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : default(DateTime?);
    }

    [Option("machines", Required = true)]
    public int Machines { get; set; }

    #endregion
}
