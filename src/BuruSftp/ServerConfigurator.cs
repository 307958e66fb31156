using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using Serilog;

namespace burusftp
{
    /// <summary>
    /// The configurator base shared by the SSH and FTP builders: creates servers and hooks the
    /// login, connection and permission callbacks on them.
    /// </summary>
    public abstract class ServerConfigurator
    {
        public virtual Task<FileServer[]> Load() => Task.FromResult(Array.Empty<FileServer>());

        protected static FileServer CreateServer(IServerFactory serverFactory) => serverFactory.Create();

        protected static void HandleProvider(FileSystemProviderAuthorizationCallbacks provider, ClientTracker clientTracker, FileServer server)
        {
            server.Connecting += provider.FileSystemProvider_ClientConnecting;
            server.Authenticating += provider.FileSystemProvider_Authenticating;
            server.Permission += provider.FileSystemProvider_Permission;
            server.Error += (sender, e) => provider.FileSystemProvider_Error(sender, new ErrorEventArgs(e.Error, e.Session));
            server.Disconnected += provider.FileSystemProvider_Disconnected;
            server.SftpHandler = (session, channel) => provider.ProviderFactory.ServeSftpAsync(server, session, channel);
            server.CommandRequested += (_, session) => provider.ProviderFactory.OnCommand(server, session);
            clientTracker.Track(server);
        }
    }

    public interface IServerFactory
    {
        FileServer Create();
    }

    public class ServerFactory : IServerFactory
    {
        public FileServer Create() => new();
    }

    /// <summary>Knows the logged-in sessions of every tracked server.</summary>
    public class ClientTracker
    {
        private readonly ConcurrentDictionary<SessionInfo, FileServer> _sessions = new();

        public int Count => _sessions.Count;

        public void Track(FileServer server)
        {
            server.LoginSuccessful += (_, e) => _sessions[e.Session] = server;
            server.Disconnected += (_, e) => _sessions.TryRemove(e.Context, out FileServer? _);
        }
    }

    /// <summary>One SSH binding of config.yaml: an "address:port" endpoint and the services it offers.</summary>
    public class SshBindingConfig
    {
        public string Endpoint { get; set; } = "0.0.0.0:22";
        public bool Shell { get; set; }
        public bool Sftp { get; set; } = true;
        public bool Tunneling { get; set; }
    }

    public record ResolvedBinding(IPEndPoint[] EndPoints, bool Shell, bool Sftp, bool Tunneling);

    public static class HostEndpointResolver
    {
        /// <summary>Resolves each "address:port" text to its IP endpoints; results keep the input order.</summary>
        public static async Task<IPEndPoint[][]> ResolveEndpoints(IEnumerable<string> endpoints)
        {
            return await Task.WhenAll(endpoints.Select(ResolveAsync)).ConfigureAwait(false);

            static async Task<IPEndPoint[]> ResolveAsync(string text)
            {
                if (IPEndPoint.TryParse(text, out var ip) && text.Contains(':')) return new[] { ip };
                var colon = text.LastIndexOf(':');
                if (colon <= 0 || !int.TryParse(text[(colon + 1)..], out var port) || port is < 0 or > 65535)
                    throw new FormatException($"Invalid endpoint '{text}', 'address:port' expected.");
                var host = text[..colon].Trim('[', ']');
                var addresses = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
                if (addresses.Length == 0) throw new InvalidOperationException($"Unable to resolve '{host}'.");
                return addresses.Select(a => new IPEndPoint(a, port)).ToArray();
            }
        }

        public static void MapProtocol(IPEndPoint[] endPoints, FileServer server, FileServerProtocol protocol)
        {
            foreach (var endPoint in endPoints)
            {
                Log.Information("Server will listen for {Protocol} requests on {EndPoint}.", protocol, endPoint);
                server.Bind(endPoint, protocol);
            }
        }
    }

    /// <summary>SSH server settings of config.yaml.</summary>
    public interface IServerConfig
    {
        string[] Encryption { get; }
        string[] HostKey { get; }
        string[] Kex { get; }
        string[] Mac { get; }
        bool PipelineRequests { get; }
        string? SoftwareVersion { get; }
        string? Banner { get; }
        TimeSpan Timeout { get; }
        TimeSpan RekeyInterval { get; }
        long RekeyDataThreshold { get; }
    }

    /// <summary>The algorithms considered weak, per family.</summary>
    public static class AlgorithmSuites
    {
        public static Rebex.BuruSftp.Shared.Service.IReadOnlyAlgorithmSuite Encryption { get; } =
            new AlgorithmSuite("3des-cbc", "aes128-cbc", "aes192-cbc", "aes256-cbc", "blowfish-cbc", "arcfour", "arcfour128", "arcfour256");
        public static Rebex.BuruSftp.Shared.Service.IReadOnlyAlgorithmSuite HostKey { get; } = new AlgorithmSuite("ssh-dss", "ssh-rsa");
        public static Rebex.BuruSftp.Shared.Service.IReadOnlyAlgorithmSuite Kex { get; } =
            new AlgorithmSuite("diffie-hellman-group1-sha1", "diffie-hellman-group14-sha1", "diffie-hellman-group-exchange-sha1");
        public static Rebex.BuruSftp.Shared.Service.IReadOnlyAlgorithmSuite Mac { get; } =
            new AlgorithmSuite("hmac-md5", "hmac-md5-96", "hmac-sha1", "hmac-sha1-96");

        private sealed class AlgorithmSuite(params string[] blocked) : Rebex.BuruSftp.Shared.Service.IReadOnlyAlgorithmSuite
        {
            public string[] GetBlocked(string profile) => blocked;
        }
    }

    public static class ReflectionUtil
    {
        public static void SetField(object target, string name, object? value)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field == null) continue;
                field.SetValue(target, value);
                return;
            }
            throw new MissingFieldException(target.GetType().FullName, name);
        }
    }

    public static class Csv
    {
        public static string EscapeValue(string value) =>
            value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    public static class ErrorExtensions
    {
        /// <summary>Whether the error is worth reporting: cancellations and disposals at shutdown are not.</summary>
        public static bool IsGoodNews(this Exception? error) => error is not null and not OperationCanceledException and not ObjectDisposedException;

        /// <summary>Failures a client causes in normal use, reported without a stack trace.</summary>
        public static bool IsNormalFailure(this Exception? error) =>
            error is IOException or UnauthorizedAccessException or System.Net.Sockets.SocketException or EndOfStreamException;
    }

    public class ErrorEventArgs(Exception? error, SessionInfo? session) : EventArgs
    {
        public Exception? Error { get; } = error;
        public SessionInfo? Session { get; } = session;
        public int SessionId => Session?.SessionId ?? 0;
    }
}

namespace Rebex.BuruSftp.Shared.Service
{
    public interface IReadOnlyAlgorithmSuite
    {
        /// <summary>The blocked algorithm names of a profile ("__ALL" for every profile).</summary>
        string[] GetBlocked(string profile);
    }
}
