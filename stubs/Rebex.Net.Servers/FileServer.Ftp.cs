// Stands in for the FTP part of the file-server library's FileServer (Rebex.Net.Servers, protocols Ftp and
// FtpImplicitTls): each FTP binding runs a FubarDev.FtpServer host. Connections, logins and rights go through the same
// FileServer events as SSH; the files through the file system the project gives for the logged-in session.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.Commands;
using FubarDev.FtpServer.Features;
using FubarDev.FtpServer.FileSystem;
using Microsoft.Extensions.DependencyInjection;

namespace Rebex.Net.Servers;

/// <summary>TLS on an FTP connection: required, not offered, or offered.</summary>
public enum FtpTlsMode { Required = 0, Disabled = 1, Optional = 2 }

public class FtpServerSettings
{
    /// <summary>TLS on the control connection.</summary>
    public FtpTlsMode ControlTls { get; set; } = FtpTlsMode.Disabled;

    /// <summary>TLS on data connections.</summary>
    public FtpTlsMode DataTls { get; set; } = FtpTlsMode.Disabled;

    /// <summary>The server certificate.</summary>
    public X509Certificate2? Certificate { get; set; }

    /// <summary>The address announced for passive data connections.</summary>
    public IPAddress? PassiveAddress { get; set; }
}

public partial class FileServer
{
    private const string SessionClaim = "session";
    private readonly List<ServiceProvider> _ftpHosts = new();
    private readonly ConcurrentDictionary<int, (SessionInfo Session, IUnixFileSystem FileSystem)> _ftpSessions = new();

    public FtpServerSettings FtpSettings { get; } = new();

    /// <summary>The passive (data) ports an FTP server may use; empty means any.</summary>
    public ICollection<int> PassivePorts { get; } = new List<int>();

    /// <summary>The file system of a logged-in FTP session; null refuses FTP to it.</summary>
    public Func<SessionInfo, IUnixFileSystem?>? FtpFileSystem { get; set; }

    partial void StartFtp()
    {
        foreach (var (endPoint, protocol) in _bindings.Where(b => b.Protocol >= FileServerProtocol.Ftp))
        {
            var probe = new System.Net.Sockets.TcpListener(endPoint);
            probe.Start();
            probe.Stop();
            var services = new ServiceCollection().AddLogging();
            services.AddFtpServer(builder =>
            {
                if (protocol == FileServerProtocol.FtpImplicitTls)
                    builder.UseImplicitTls(FtpSettings.Certificate ?? throw new InvalidOperationException("No server certificate for implicit FTPS."));
            });
            services.Configure<FtpServerOptions>(o => (o.ServerAddress, o.Port) = (endPoint.Address.ToString(), endPoint.Port));
            if (protocol == FileServerProtocol.Ftp)
                services.Configure<AuthTlsOptions>(o => o.ServerCertificate = FtpSettings.ControlTls == FtpTlsMode.Disabled ? null : FtpSettings.Certificate);
            services.Configure<SimplePasvOptions>(o =>
            {
                o.PublicAddress = FtpSettings.PassiveAddress;
                if (PassivePorts.Count != 0)
                    (o.PasvMinPort, o.PasvMaxPort) = (PassivePorts.Min(), PassivePorts.Max());
            });
            services.AddScoped<IMembershipProvider>(sp => new Membership(this, sp.GetRequiredService<IFtpConnectionAccessor>(), protocol == FileServerProtocol.FtpImplicitTls));
            services.AddSingleton<IFileSystemClassFactory>(new FileSystems(this));
            services.AddScoped<IFtpCommandMiddleware>(_ => new Guard(this));
            var provider = services.BuildServiceProvider();
            _ftpHosts.Add(provider);
            var server = provider.GetRequiredService<IFtpServer>();
            server.ConfigureConnection += (_, e) => OnFtpConnection(e.Connection);
            var listening = new TaskCompletionSource();
            server.ListenerStarted += (_, _) => listening.TrySetResult();
            provider.GetRequiredService<IFtpServerHost>().StartAsync(CancellationToken.None).GetAwaiter().GetResult();
            if (!listening.Task.Wait(TimeSpan.FromSeconds(5)))
                throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.AddressAlreadyInUse);
        }
    }

    partial void StopFtp()
    {
        foreach (var provider in _ftpHosts)
        {
            provider.GetRequiredService<IFtpServerHost>().StopAsync(CancellationToken.None).GetAwaiter().GetResult();
            provider.Dispose();
        }
        _ftpHosts.Clear();
    }

    private void OnFtpConnection(IFtpConnection connection)
    {
        connection.Features.Set<Microsoft.AspNetCore.Http.Features.IServiceProvidersFeature>(new ConnectionServices(connection.ConnectionServices));
        var secure = connection.Features.Get<ISecureConnectionFeature>();
        connection.Features.Set(new PlainControl(secure?.CloseEncryptedControlStream, secure?.CreateEncryptedStream));
        var remote = (IPEndPoint)connection.RemoteEndPoint;
        if (!RaiseConnecting(remote))
            _ = connection.StopAsync();
    }

    /// <summary>The connection's services, which the library's implicit-TLS setup looks up and never sets itself.</summary>
    private sealed class ConnectionServices(IServiceProvider services) : Microsoft.AspNetCore.Http.Features.IServiceProvidersFeature
    {
        public IServiceProvider RequestServices { get; set; } = services;
    }

    /// <summary>How the connection closes its control stream and wraps data streams without TLS (AUTH TLS and PROT P change them).</summary>
    private sealed record PlainControl(Delegate? Close, Delegate? Create);

    /// <summary>Logs in through the Authenticating handlers; a session the project gives no file system is refused.</summary>
    private sealed class Membership(FileServer server, IFtpConnectionAccessor accessor, bool implicitTls) : IMembershipProvider
    {
        public Task<MemberValidationResult> ValidateUserAsync(string username, string password)
        {
            var connection = accessor.FtpConnection;
            if (server.FtpSettings.ControlTls == FtpTlsMode.Required && !implicitTls && connection.Features.Get<PlainControl>() is { } plain
                && (Delegate?)connection.Features.Get<ISecureConnectionFeature>()?.CloseEncryptedControlStream == plain.Close)
                return Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
            var session = server.RaisePasswordLogin(username, password, (IPEndPoint)connection.RemoteEndPoint);
            var fileSystem = session == null ? null : server.FtpFileSystem?.Invoke(session);
            if (session == null || fileSystem == null)
            {
                if (session != null)
                    server.RaiseDisconnected(session);
                return Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
            }

            server._ftpSessions[session.SessionId] = (session, fileSystem);
            connection.Closed += (_, _) =>
            {
                if (server._ftpSessions.TryRemove(session.SessionId, out _))
                    server.RaiseDisconnected(session);
            };
            var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, username), new Claim(SessionClaim, session.SessionId.ToString())], "ftp");
            return Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, new ClaimsPrincipal(identity)));
        }
    }

    private sealed class FileSystems(FileServer server) : IFileSystemClassFactory
    {
        public Task<IUnixFileSystem> Create(IAccountInformation accountInformation) =>
            Task.FromResult(server._ftpSessions[int.Parse(accountInformation.FtpUser.FindFirst(SessionClaim)!.Value)].FileSystem);
    }

    /// <summary>Refuses data transfers on unprotected data connections where TLS is required on them.</summary>
    private sealed class Guard(FileServer server) : IFtpCommandMiddleware
    {
        private static readonly HashSet<string> Transfers = new(StringComparer.OrdinalIgnoreCase) { "LIST", "NLST", "MLSD", "RETR", "STOR", "STOU", "APPE" };

        public Task InvokeAsync(FtpExecutionContext context, FtpCommandExecutionDelegate next)
        {
            if (server.FtpSettings.DataTls == FtpTlsMode.Required && Transfers.Contains(context.Command.Name)
                && context.Connection.Features.Get<PlainControl>() is { } plain
                && (Delegate?)context.Connection.Features.Get<ISecureConnectionFeature>()?.CreateEncryptedStream == plain.Create)
                return context.Connection.WriteAsync(new FtpResponse(521, "Data connection must be protected (PROT P)."), context.CommandAborted);
            return next(context);
        }
    }
}
