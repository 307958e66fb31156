/*
 * Declares the options for a command marked with two verb attributes, filezilla and import-users,
 * taking an optional configuration path.
 */
using Rebex.SftpServer.Cli;
using Rebex.SftpServer.Services;

namespace Rebex.SftpServer.ConsoleApp.Cli;

[Verb("filezilla")]
[Verb("import-users")]
public class FilezillaUserImportCliOptions : VerbOptionsBase
{
    public override string? ManPageFileName => "burusftp-filezilla-import-users";

    [Option("path", Required = false)]
    public string? ConfigPath { get; set; }
}
