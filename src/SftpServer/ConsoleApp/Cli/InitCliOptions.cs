/*
 * Declares the init command, which has no options of its own, and names its manual page.
 */
using Rebex.SftpServer.Cli;
using Rebex.SftpServer.Services;

namespace Rebex.SftpServer.ConsoleApp.Cli;

[Verb("init")]
public class InitCliOptions : VerbOptionsBase
{
    public override string ManPageFileName => "burusftp-init";
}
