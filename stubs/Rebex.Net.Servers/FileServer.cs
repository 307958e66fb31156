// Stands in for the file-server library's FileServer (Rebex.Net.Servers): listens on the bound endpoints and runs
// each SSH connection through Microsoft.DevTunnels.Ssh (transport, host keys, key and signature checks); logins,
// SFTP, exec and shell requests are handed to the project through the events below. FTP: FileServer.Ftp.cs.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.DevTunnels.Ssh;

namespace Rebex.Net.Servers;

public partial class FileServer : IDisposable
{
    private static int _lastSessionId;
    private readonly List<(IPEndPoint EndPoint, FileServerProtocol Protocol)> _bindings = new();
    private readonly List<TcpListener> _listeners = new();
    private readonly ConcurrentDictionary<SshConnection, byte> _connections = new();
    private CancellationTokenSource? _stopping;

    public ServerSettings Settings { get; set; } = new();
    public ICollection<ServerKeyPair> Keys { get; } = new List<ServerKeyPair>();
    public ServerOptions Options { get; } = new();
    /// <summary>Serves an "sftp" subsystem over the channel stream; the channel closes when the task ends.</summary>
    public Func<SessionInfo, Stream, Task>? SftpHandler { get; set; }

    public event EventHandler<ConnectingEventArgs>? Connecting;
    public event EventHandler<AuthenticatingEventArgs>? Authenticating;
    public event EventHandler<LoginEventArgs>? LoginSuccessful;
    public event EventHandler<LoginEventArgs>? LoginFailed;
    public event EventHandler<LogoutEventArgs>? Logout;
    public event EventHandler<DisconnectedEventArgs>? Disconnected;
    public event EventHandler<ServerErrorEventArgs>? Error;
    public event EventHandler<PermissionEventArgs>? Permission;
    public event EventHandler<AccessEventArgs>? Access;
    public event EventHandler<FileTransferCompletedEventArgs>? UploadCompleted;
    public event EventHandler<FileTransferCompletedEventArgs>? DownloadCompleted;
    public event EventHandler<Session>? CommandRequested;
    public event EventHandler<ShellStartingEventArgs>? ShellStarting;

    public void Bind(IPEndPoint endPoint, FileServerProtocol protocol)
    {
        if (_stopping != null)
            throw new InvalidOperationException("The server is already running.");
        _bindings.Add((endPoint, protocol));
    }

    public void Start()
    {
        if (_stopping != null)
            throw new InvalidOperationException("The server is already running.");
        var stopping = _stopping = new CancellationTokenSource();
        try
        {
            var ssh = _bindings.Where(b => b.Protocol < FileServerProtocol.Ftp).GroupBy(b => b.EndPoint).ToArray();
            if (ssh.Length != 0)
            {
                if (Keys.Count == 0)
                    throw new InvalidOperationException("No SSH host key set.");
                Settings.SshParameters.ApplySoftwareVersion();
                // The transport's own trace (to the debugger's output).
                var trace = new TraceSource(nameof(FileServer), Options.LogLevel switch
                {
                    ServerLogLevel.Off => SourceLevels.Off, ServerLogLevel.Error => SourceLevels.Error,
                    ServerLogLevel.Info => SourceLevels.Information, _ => SourceLevels.Verbose,
                });
                foreach (var binding in ssh)
                {
                    var listener = new TcpListener(binding.Key);
                    listener.Start();
                    _listeners.Add(listener);
                    var protocols = binding.Select(b => b.Protocol).ToHashSet();
                    var config = Settings.SshParameters.CreateConfiguration(Settings.RekeyDataThreshold);
                    // Tunneling: direct-tcpip channels and tcpip-forward requests go to the transport's port forwarding.
                    if (protocols.Contains(FileServerProtocol.Tunneling))
                        config.AddService(typeof(Microsoft.DevTunnels.Ssh.Tcp.PortForwardingService), null);
                    _ = AcceptAsync(listener, () => new SshConnection(this, config, trace, protocols), stopping.Token);
                }
            }
            StartFtp();
        }
        catch
        {
            Stop();
            throw;
        }
    }

    public void Stop()
    {
        var stopping = Interlocked.Exchange(ref _stopping, null);
        if (stopping == null)
            return;
        stopping.Cancel();
        foreach (var listener in _listeners)
            listener.Stop();
        _listeners.Clear();
        foreach (var connection in _connections.Keys)
            connection.Close();
        StopFtp();
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }

    /// <summary>Asks the Permission handlers; true when allowed (no handler allows).</summary>
    public bool RaisePermission(SessionInfo session, string path, FileSystemOperation operation, FileSystemObjectType objectType)
    {
        if (Permission == null)
            return true;
        var e = new PermissionEventArgs(session, path, operation, objectType);
        Permission(this, e);
        return e.Allowed;
    }

    public void RaiseAccess(AccessEventArgs e) => Raise(Access, e, e.Session);
    public void RaiseUploadCompleted(FileTransferCompletedEventArgs e) => Raise(UploadCompleted, e, e.Session);
    public void RaiseDownloadCompleted(FileTransferCompletedEventArgs e) => Raise(DownloadCompleted, e, e.Session);

    // Hooks of the FTP part (FileServer.Ftp.cs): start and stop its listeners for the FTP bindings.
    partial void StartFtp();
    partial void StopFtp();

    internal SessionInfo NewSession(IPEndPoint remote) => new(Interlocked.Increment(ref _lastSessionId), remote);

    internal bool RaiseConnecting(IPEndPoint remote)
    {
        var e = new ConnectingEventArgs(remote);
        Raise(Connecting, e, null);
        return e.Allow;
    }

    /// <summary>Asks the Authenticating handlers; on success the session carries the user and the project's context.</summary>
    internal bool Authenticate(SessionInfo session, string user, string? password, byte[]? publicKey)
    {
        var e = new AuthenticatingEventArgs(session, user, password, publicKey);
        if (Authenticating == null || !Raise(Authenticating, e, session) || !e.Accepted)
        {
            // A first factor that let the client go on to the next one is not a failed login.
            if (!e.Continues)
                Raise(LoginFailed, new LoginEventArgs(session, user, e.Reason), session);
            return false;
        }
        session.UserName = user;
        Raise(LoginSuccessful, new LoginEventArgs(session, user), session);
        return true;
    }

    internal SessionInfo? RaisePasswordLogin(string user, string password, IPEndPoint remote)
    {
        var session = NewSession(remote);
        return Authenticate(session, user, password, null) ? session : null;
    }

    internal void RaiseDisconnected(SessionInfo session)
    {
        if (session.UserName != null)
            Raise(Logout, new LogoutEventArgs(session), session);
        Raise(Disconnected, new DisconnectedEventArgs(session), session);
    }

    internal void RaiseCommandRequested(Session e) => Raise(CommandRequested, e, e.Info);
    internal void RaiseShellStarting(ShellStartingEventArgs e) => Raise(ShellStarting, e, e.Session);

    internal void RaiseError(Exception error, SessionInfo? session)
    {
        try
        {
            Error?.Invoke(this, new ServerErrorEventArgs(error, session));
        }
        catch (Exception)
        {
            // An error handler that fails has nowhere left to report to.
        }
    }

    /// <summary>Runs the handlers; a handler that throws is reported as an error and gives false.</summary>
    private bool Raise<T>(EventHandler<T>? handler, T e, SessionInfo? session)
    {
        try
        {
            handler?.Invoke(this, e);
            return true;
        }
        catch (Exception ex)
        {
            RaiseError(ex, session);
            return false;
        }
    }

    private async Task AcceptAsync(TcpListener listener, Func<SshConnection> create, CancellationToken stopping)
    {
        while (!stopping.IsCancellationRequested)
        {
            Socket socket;
            try
            {
                socket = await listener.AcceptSocketAsync(stopping).ConfigureAwait(false);
            }
            catch (Exception) when (stopping.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                RaiseError(ex, null);
                continue;
            }
            var connection = create();
            _connections[connection] = 0;
            _ = Task.Run(async () =>
            {
                await connection.RunAsync(socket, stopping).ConfigureAwait(false);
                _connections.TryRemove(connection, out _);
            });
        }
    }
}
