/*
 * Names the manual page for the certificate-generation command options.
 */
using Rebex.SftpServer.Cli;

namespace Rebex.SftpServer.ConsoleApp.Cli;

public class CertGenCliOptions : CertGenCliOptionsBase
{
    public override string ManPageFileName => "burusftp-certgen";
}
