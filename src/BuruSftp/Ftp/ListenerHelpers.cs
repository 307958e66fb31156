using System.Diagnostics.CodeAnalysis;
using System.Net;
using Rebex.SftpServer;
using Spectre.Console;

namespace burusftp;

/// <summary>Endpoint text and its resolution to IP endpoints.</summary>
public static class ListenerEndpoint
{
    public static EndPoint Parse(string endpoint)
    {
        if (IPEndPoint.TryParse(endpoint, out var ip) && ip.Port != 0)
            return ip;
        var separator = endpoint.LastIndexOf(':');
        if (separator > 0 && ushort.TryParse(endpoint.AsSpan(separator + 1), out var port) && port != 0)
            return new DnsEndPoint(endpoint.Substring(0, separator), port);
        throw UserError.Throw($"Invalid FTP listener endpoint [s]{Markup.Escape(endpoint)}[/]: expected [s]address:port[/].");
    }

    public static async Task<(int Port, IPAddress[] Addresses)> ResolveAsync(EndPoint endPoint) => endPoint switch
    {
        IPEndPoint ip => (ip.Port, [ip.Address]),
        DnsEndPoint dns => (dns.Port, await Dns.GetHostAddressesAsync(dns.Host).ConfigureAwait(false)),
        _ => throw new NotSupportedException(endPoint.GetType().Name),
    };
}

public static class ResolvedAddresses
{
    public static IPEndPoint[] ToIPEndPoints((int Port, IPAddress[] Addresses) resolved) =>
        resolved.Addresses.Select(address => new IPEndPoint(address, resolved.Port)).ToArray();
}

/// <summary>Finds endpoints given more than once.</summary>
public class DuplicateEndPointFinder
{
    public bool AreUnique(IEnumerable<IPEndPoint> endPoints, out IPEndPoint[] duplicates)
    {
        duplicates = endPoints.GroupBy(e => e).Where(g => g.Count() > 1).Select(g => g.Key).ToArray();
        return duplicates.Length == 0;
    }
}

public static class UserError
{
    /// <summary>Throws the user error whose message is the plain text of the markup.</summary>
    [DoesNotReturn]
    public static Exception Throw(string markup) =>
        throw DomainException.New(new InvalidOperationException(Markup.Remove(Output.ToSpectre(markup))));
}

public partial class FtpServerBuilder
{
    private static void ConfigureProvider(FileSystemProviderAuthorizationCallbacks checker, ClientTracker serverSetup, FileServer server)
    {
        HandleProvider(checker, serverSetup, server);
        server.FtpFileSystem = session => VirtualFtpFileSystem.Create(checker.ProviderFactory, server, session);
    }
}
