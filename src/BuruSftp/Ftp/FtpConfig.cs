using System.Net;
using System.Security.Cryptography.X509Certificates;
using Spectre.Console;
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
        [YamlMember(Alias = "ftp")] public burusftp.FtpConfig Ftp { get; set; } = new();
    }
}

namespace burusftp
{
    using Rebex.SftpServer.Config.RuntimeConfig;

    /// <summary>The <c>ftp</c> section of config.yaml.</summary>
    public class FtpConfig
    {
        [YamlMember(Alias = "listeners")] public FtpListenerConfig[] Listeners { get; set; } = [];
    }

    /// <summary>
    /// One FTP listener: "address:port", mode, the address announced for passive data connections, the server
    /// certificate for TLS modes (PEM with its key file) and the passive port range ("first-last").
    /// </summary>
    public class FtpListenerConfig
    {
        public string Endpoint { get; set; } = "0.0.0.0:21";
        public FtpMode Mode { get; set; } = FtpMode.Plain;
        public string? ExternalAddress { get; set; }
        public string? Certificate { get; set; }
        public string? CertificateKey { get; set; }
        public string? PassivePorts { get; set; }

        [YamlIgnore] public EndPoint BindingEndPoint => ListenerEndpoint.Parse(Endpoint);
        [YamlIgnore] public ExternalHost? ExternalHost => string.IsNullOrWhiteSpace(ExternalAddress) ? null : new ExternalHost(ExternalAddress.Trim());
        [YamlIgnore] public X509Certificate2? ServerCertificate => Mode == FtpMode.Plain ? null : LoadCertificate();
        [YamlIgnore] public int[] PassivePortNumbers => ParsePorts();

        private X509Certificate2 LoadCertificate()
        {
            if (string.IsNullOrWhiteSpace(Certificate))
                throw UserError.Throw($"FTP listener [s]{Markup.Escape(Endpoint)}[/] in mode [s]{Mode}[/] needs a certificate (create one with [s]certgen[/]).");
            var key = AppDataPath.ResolvePath(CertificateKey ?? Path.ChangeExtension(Certificate, ".key"));
            return X509Certificate2.CreateFromPemFile(AppDataPath.ResolvePath(Certificate), key);
        }

        private int[] ParsePorts()
        {
            if (string.IsNullOrWhiteSpace(PassivePorts))
                return [];
            var parts = PassivePorts.Split('-', 2, StringSplitOptions.TrimEntries);
            if (!ushort.TryParse(parts[0], out var first) || !ushort.TryParse(parts[^1], out var last) || first == 0 || last < first)
                throw UserError.Throw($"Invalid FTP passive port range [s]{Markup.Escape(PassivePorts)}[/]: expected [s]first-last[/].");
            return Enumerable.Range(first, last - first + 1).ToArray();
        }
    }

    /// <summary>A resolved listener: mode, external address, endpoints, certificate and passive ports.</summary>
    public record ResolvedFtpListener(FtpMode Mode, IPAddress? ExternalAddress, IPEndPoint[] EndPoints, X509Certificate2? Certificate, int[] PassivePorts);

    /// <summary>The external host name or address of a listener.</summary>
    public readonly record struct ExternalHost(string Name)
    {
        public async Task<HostLookup> LookupAsync()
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
        public IPAddress[] AddressesOrThrow(Func<string, Exception> error) => Error is null ? Addresses : throw error(Error);
    }
}
