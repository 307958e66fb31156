using System.Net;
using System.Security.Cryptography.X509Certificates;
using YamlDotNet.Serialization;

namespace Rebex.SftpServer.Config.RuntimeConfig
{
    /// <summary>FTP listener mode: plain, explicit TLS (AUTH TLS) required or optional, or implicit TLS.</summary>
    public enum FtpMode
    {
        Plain = 1,
        ExplicitTls = 2,
        ExplicitTlsOptional = 3,
        ImplicitTls = 4,
    }
}

namespace Rebex.SftpServer.Config
{
    public partial class BuruSftpConfiguration
    {
        [YamlMember(Alias = "ftp")] public ojxzz.FtpConfig iazpz { get; set; } = new();

        [YamlIgnore] public IPFilteringConfig rsmwd => IPFiltering;
    }
}

namespace ojxzz
{
    using Rebex.SftpServer.Config.RuntimeConfig;

    /// <summary>The <c>ftp</c> section of config.yaml.</summary>
    public class FtpConfig
    {
        [YamlMember(Alias = "listeners")] public wisbl[] mmsbm { get; set; } = [];
    }

    /// <summary>
    /// One FTP listener: "address:port", mode, the address announced for passive data connections, the server
    /// certificate for TLS modes (PEM with its key file) and the passive port range ("first-last").
    /// </summary>
    public class wisbl
    {
        public string Endpoint { get; set; } = "0.0.0.0:21";
        public FtpMode Mode { get; set; } = FtpMode.Plain;
        public string? ExternalAddress { get; set; }
        public string? Certificate { get; set; }
        public string? CertificateKey { get; set; }
        public string? PassivePorts { get; set; }

        [YamlIgnore] public EndPoint avoaw => ctodk.Parse(Endpoint);
        [YamlIgnore] public ExternalHost? gdrrd => string.IsNullOrWhiteSpace(ExternalAddress) ? null : new ExternalHost(ExternalAddress.Trim());
        [YamlIgnore] public FtpMode bnssb => Mode;
        [YamlIgnore] public X509Certificate2? qknta => Mode == FtpMode.Plain ? null : LoadCertificate();
        [YamlIgnore] public int[] jcusn => ParsePorts();

        private X509Certificate2 LoadCertificate()
        {
            if (string.IsNullOrWhiteSpace(Certificate))
                throw hwhqk.vjagt($"FTP listener [s]{ftmen.anjud(Endpoint)}[/] in mode [s]{Mode}[/] needs a certificate (create one with [s]certgen[/]).");
            var key = AppDataPath.ResolvePath(CertificateKey ?? Path.ChangeExtension(Certificate, ".key"));
            return X509Certificate2.CreateFromPemFile(AppDataPath.ResolvePath(Certificate), key);
        }

        private int[] ParsePorts()
        {
            if (string.IsNullOrWhiteSpace(PassivePorts))
                return [];
            var parts = PassivePorts.Split('-', 2, StringSplitOptions.TrimEntries);
            if (!ushort.TryParse(parts[0], out var first) || !ushort.TryParse(parts[^1], out var last) || first == 0 || last < first)
                throw hwhqk.vjagt($"Invalid FTP passive port range [s]{ftmen.anjud(PassivePorts)}[/]: expected [s]first-last[/].");
            return Enumerable.Range(first, last - first + 1).ToArray();
        }
    }

    /// <summary>A resolved listener: mode, external address, endpoints, certificate and passive ports.</summary>
    public record tbjpv(FtpMode mnpbz, IPAddress? qkapg, IPEndPoint[] mkcjs, X509Certificate2? ktilm, int[] fjurh);

    /// <summary>The external host name or address of a listener.</summary>
    public readonly record struct ExternalHost(string Name)
    {
        public async Task<HostLookup> fquvq()
        {
            if (IPAddress.TryParse(Name, out var address))
                return new HostLookup([address], null);
            try
            {
                return new HostLookup(await Dns.GetHostAddressesAsync(Name).ConfigureAwait(false), null);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                return new HostLookup([], ex.Message);
            }
        }

        public override string ToString() => Name;
    }

    public sealed record HostLookup(IPAddress[] Addresses, string? Error)
    {
        public IPAddress[] eqdef(Func<string, Exception> error) => Error is null ? Addresses : throw error(Error);
    }
}
