// Stands in for the file-server library's SSH session handling (Rebex.Net.Servers): one client connection run
// through Microsoft.DevTunnels.Ssh; its logins, channels and their requests go to the FileServer's events.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Claims;
using System.Text;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Events;
using Microsoft.DevTunnels.Ssh.IO;
using Microsoft.DevTunnels.Ssh.Messages;
using SshBuffer = Microsoft.DevTunnels.Ssh.Buffer;

namespace Rebex.Net.Servers;

internal sealed class SshConnection
{
    private static readonly MethodInfo SendMessage =
        typeof(SshSession).GetMethod("SendMessageAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;

    private readonly FileServer _server;
    private readonly SshServerSession _session;
    private readonly HashSet<FileServerProtocol> _protocols;
    private SessionInfo? _info;
    private int _closed, _bannerSent;
    private long _lastActivity = Environment.TickCount64;

    public SshConnection(FileServer server, SshSessionConfiguration config, TraceSource trace, HashSet<FileServerProtocol> protocols)
    {
        _server = server;
        _protocols = protocols;
        _session = new SshServerSession(config, trace)
        {
            Credentials = new SshServerCredentials(server.Keys.Select(k => k.KeyPair).ToArray()),
        };
    }

    private ServerSettings Settings => _server.Settings;

    public async Task RunAsync(Socket socket, CancellationToken stopping)
    {
        var info = _info = _server.NewSession((IPEndPoint)socket.RemoteEndPoint!);
        if (!_server.RaiseConnecting(info.RemoteEndPoint))
        {
            socket.Dispose();
            return;
        }
        _session.Authenticating += OnAuthenticating;
        _session.ChannelOpening += OnChannelOpening;
        _session.Request += (_, e) => e.IsAuthorized = e.IsAuthorized && _protocols.Contains(FileServerProtocol.Tunneling);
        _session.Closed += (_, e) =>
        {
            if (e.Exception != null && e.Reason is not (SshDisconnectReason.ByApplication or SshDisconnectReason.ConnectionLost or SshDisconnectReason.None))
                _server.RaiseError(e.Exception, info);
            OnClosed();
        };
        try
        {
            await _session.ConnectAsync(new NetworkStream(socket, ownsSocket: true), stopping).ConfigureAwait(false);
            long lastKeepAlive = Environment.TickCount64;
            while (!_session.IsClosed)
            {
                await Task.Delay(1000, stopping).ConfigureAwait(false);
                var now = Environment.TickCount64;
                if (Settings.SessionTimeout > 0 && now - Interlocked.Read(ref _lastActivity) > Settings.SessionTimeout * 1000L)
                {
                    await _session.CloseAsync(SshDisconnectReason.ByApplication, "Session timed out.").ConfigureAwait(false);
                }
                else if (Settings.KeepAliveInterval > 0 && now - lastKeepAlive > Settings.KeepAliveInterval * 1000L && info.UserName != null)
                {
                    lastKeepAlive = now;
                    var request = new SessionRequestMessage { RequestType = "keepalive@openssh.com", WantReply = true };
                    _ = _session.RequestAsync(request, stopping);
                }
            }
        }
        catch (Exception) when (stopping.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            if (ex is not (SshConnectionException or IOException or SocketException or ObjectDisposedException))
                _server.RaiseError(ex, info);
        }
        finally
        {
            _session.Dispose();
            socket.Dispose();
            OnClosed();
        }
    }

    public void Close() => _ = _session.CloseAsync(SshDisconnectReason.ByApplication, "Server is shutting down.");

    private void OnClosed()
    {
        if (Interlocked.Exchange(ref _closed, 1) == 0)
            _server.RaiseDisconnected(_info!);
    }

    private void Touch() => Interlocked.Exchange(ref _lastActivity, Environment.TickCount64);

    private void OnAuthenticating(object? sender, SshAuthenticatingEventArgs e)
    {
        Touch();
        var info = _info!;
        var key = e.PublicKey is { } k && k.KeyAlgorithmName.EndsWith("@unverified", StringComparison.Ordinal) ? null : e.PublicKey;
        e.AuthenticationTask = SendBannerAsync().ContinueWith(_ => e.AuthenticationType switch
        {
            // A key query is answered yes: the signed request that follows is what the project decides on.
            SshAuthenticationType.ClientPublicKeyQuery when key != null => Principal(e.Username!),
            SshAuthenticationType.ClientPassword =>
                _server.Authenticate(info, e.Username!, e.Password, null) ? Principal(e.Username!) : null,
            SshAuthenticationType.ClientPublicKey when key != null && Rebex.Security.Cryptography.ClientKeyAlgorithm.IsVerified(key) =>
                _server.Authenticate(info, e.Username!, null, key.GetPublicKeyBytes(key.KeyAlgorithmName).ToArray()) ? Principal(e.Username!) : null,
            _ => null,
        }, TaskScheduler.Default);
    }

    private static ClaimsPrincipal? Principal(string user) =>
        new(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, user) }, "ssh"));

    private Task SendBannerAsync()
    {
        var banner = Settings.Banner;
        if (string.IsNullOrEmpty(banner) || Interlocked.Exchange(ref _bannerSent, 1) != 0)
            return Task.CompletedTask;
        return Send(new BannerMessage(banner));
    }

    internal Task Send(SshMessage message) => (Task)SendMessage.Invoke(_session, new object[] { message, CancellationToken.None })!;

    private void OnChannelOpening(object? sender, SshChannelOpeningEventArgs e)
    {
        if (!e.IsRemoteRequest)
            return;
        if (e.Request.ChannelType != SshChannel.SessionChannelType)
        {
            // Port forwarding channels: served by the transport's forwarding service where tunneling is bound.
            if (!_protocols.Contains(FileServerProtocol.Tunneling))
                e.FailureReason = SshChannelOpenFailureReason.AdministrativelyProhibited;
            return;
        }
        var channel = new ChannelRequests(this, e.Channel);
        e.Channel.Request += channel.OnRequest;
        e.Channel.DataReceived += (_, _) => Touch();
    }

    /// <summary>The requests of one "session" channel: at most one of sftp, exec or shell runs on it.</summary>
    private sealed class ChannelRequests
    {
        private readonly SshConnection _owner;
        private readonly ShellChannel _shell;
        private int _started;

        public ChannelRequests(SshConnection owner, SshChannel channel)
        {
            _owner = owner;
            _shell = new ShellChannel(owner, channel);
        }

        public void OnRequest(object? sender, SshRequestEventArgs<ChannelRequestMessage> e)
        {
            _owner.Touch();
            var allowShell = _owner._protocols.Contains(FileServerProtocol.Shell);
            switch (e.RequestType)
            {
                case ChannelRequestTypes.Terminal when allowShell:
                    var pty = e.Request.ConvertTo<TerminalRequestMessage>(true);
                    (_shell.Term, _shell.Columns, _shell.Rows) = (pty.Term, (int)pty.Columns, (int)pty.Rows);
                    e.IsAuthorized = true;
                    break;
                case "env" or "window-change" when allowShell:
                    e.IsAuthorized = true;
                    break;
                case "subsystem" when _owner._protocols.Contains(FileServerProtocol.Sftp):
                    var sftp = _owner._server.SftpHandler;
                    if (ReadArgument(e.Request, Encoding.UTF8) == "sftp" && sftp != null && Begin())
                        Authorize(e, async () =>
                        {
                            await sftp(_owner._info!, new ShellChannel.ChannelStream(_shell, false)).ConfigureAwait(false);
                            return null;
                        });
                    break;
                case ChannelRequestTypes.Command when allowShell && Begin():
                    Exec(e, ReadArgument(e.Request, _owner.Settings.CommandEncoding));
                    break;
                case ChannelRequestTypes.Shell when allowShell && Begin():
                    StartShell(e, null);
                    break;
            }
            // A refused exec, shell or subsystem leaves nothing to run: the channel closes after the failure reply.
            if (!e.IsAuthorized && e.RequestType is ChannelRequestTypes.Command or ChannelRequestTypes.Shell or "subsystem")
                e.ResponseContinuation = reply => _shell.CloseAsync(null);
        }

        private bool Begin() => Interlocked.Exchange(ref _started, 1) == 0;

        private void Exec(SshRequestEventArgs<ChannelRequestMessage> e, string commandLine)
        {
            var words = ShellChannel.SplitCommandLine(commandLine);
            var session = new Session(_owner._info!, words.FirstOrDefault() ?? "", words.Skip(1).ToArray());
            _owner._server.RaiseCommandRequested(session);
            if (session.CommandHandler is { } handler)
                Authorize(e, () => Task.Run<int?>(() => handler(words, _shell)));
            else
                StartShell(e, commandLine);
        }

        private void StartShell(SshRequestEventArgs<ChannelRequestMessage> e, string? command)
        {
            var shell = new ShellStartingEventArgs(_owner._info!, _shell, command);
            _owner._server.RaiseShellStarting(shell);
            if (shell.RejectReason != null)
                return;
            if (shell.Runner is { } runner)
                Authorize(e, async () => await runner().ConfigureAwait(false));
        }

        /// <summary>Accepts the request and, once the reply is out, runs the work and closes the channel.</summary>
        private void Authorize(SshRequestEventArgs<ChannelRequestMessage> e, Func<Task<int?>> work)
        {
            e.IsAuthorized = true;
            e.ResponseContinuation = reply =>
            {
                _ = Task.Run(async () =>
                {
                    int? exitStatus = 1;
                    try
                    {
                        exitStatus = await work().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // A connection the client dropped or the session timeout closed is an I/O failure to the project.
                        _owner._server.RaiseError(ex is SshConnectionException ? new IOException(ex.Message.ReplaceLineEndings(" "), ex) : ex, _owner._info);
                    }
                    await _shell.CloseAsync(exitStatus).ConfigureAwait(false);
                });
                return Task.CompletedTask;
            };
        }

        private static string ReadArgument(ChannelRequestMessage request, Encoding encoding)
        {
            // byte type, uint32 recipient channel, string request type, bool want-reply, string argument
            var reader = new SshDataReader(request.ToBuffer());
            reader.ReadByte();
            reader.ReadUInt32();
            reader.ReadString(Encoding.ASCII);
            reader.ReadBoolean();
            return encoding.GetString(reader.ReadBinary().ToArray());
        }
    }

    /// <summary>SSH_MSG_USERAUTH_BANNER.</summary>
    private sealed class BannerMessage(string text) : SshMessage
    {
        public override byte MessageType => 53;

        protected override void OnWrite(ref SshDataWriter writer)
        {
            writer.Write(text, Encoding.UTF8);
            writer.Write("", Encoding.ASCII);
        }
    }
}

/// <summary>SSH_MSG_CHANNEL_EXTENDED_DATA with the stderr data type.</summary>
internal sealed class ExtendedDataMessage(uint recipientChannel, SshBuffer data) : ChannelMessage
{
    public override byte MessageType => 95;

    protected override void OnWrite(ref SshDataWriter writer)
    {
        RecipientChannel = recipientChannel;
        base.OnWrite(ref writer);
        writer.Write(1u);
        writer.WriteBinary(data);
    }
}
