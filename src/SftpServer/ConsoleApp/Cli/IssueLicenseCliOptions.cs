/*
 * Holds the options shared by the license-issuing commands. This class has no verb attribute and
 * names no manual page.
 */
using Rebex.SftpServer.Cli;
using Rebex.SftpServer.Services;

namespace Rebex.SftpServer.ConsoleApp.Cli;

public class IssueLicenseCliOptions : VerbOptionsBase
{
    public override string? ManPageFileName => null;

    [Option("key")] public string? MasterKeyFile { get; set; }

    [Option("raw-key")] public string? RawKey { get; set; }

    /// <summary>
    /// This is the only shared option marked required.
    /// </summary>
    [Option("output", Required = true)] public required string Output { get; set; }

    #region Common properties

    [Option("version")] public Version? Version { get; set; }

    [Option("first-name")] public string? FirstName { get; set; }

    [Option("last-name")] public string? LastName { get; set; }

    /// <summary>
    /// Has no option attribute, so it is set only through IssuedString.
    /// </summary>
    public DateTime? Issued { get; set; }

    [Option("issued")]
    public string? IssuedString
    {
        get => Issued?.ToString("yyyy-MM-dd");
        // Parses exactly the yyyy-MM-dd layout with the invariant culture and yields that day at
        // midnight. Any other layout throws FormatException. A null value clears the date.
        set => Issued = value != null
            ? DateTime.ParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : default(DateTime?);
    }

    #endregion Common properties
}
