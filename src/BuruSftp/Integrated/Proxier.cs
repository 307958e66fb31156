using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;

namespace Rebex.BuruSftp
{
    public interface IProxyResolver
    {
        /// <summary>
        /// The endpoint the proxier accepts connections on for an instance serving on the given one.
        /// </summary>
        IPEndPoint GetProxyEndpoint(IPEndPoint instanceEndpoint);

        Task NotifyExitedAsync(int exitCode);
    }

    /// <summary>
    /// Accepts TCP connections and forwards each to the instance's endpoint.
    /// </summary>
    public sealed class Proxier
    {
        private readonly TcpListener _listener;
        private readonly IPEndPoint _target;
        private readonly CancellationTokenSource _stop = new();
        private readonly ConcurrentDictionary<Socket, bool> _sockets = new();
        private readonly Task _accepting;

        private Proxier(TcpListener listener, IPEndPoint target)
        {
            _listener = listener;
            _target = target;
            _accepting = AcceptAsync();
        }

        public IPEndPoint LocalEndpoint => (IPEndPoint)_listener.LocalEndpoint;

        public static Proxier Create(IPEndPoint endpoint, IProxyResolver resolver)
        {
            var listener = new TcpListener(resolver.GetProxyEndpoint(endpoint));
            listener.Start();
            return new Proxier(listener, endpoint);
        }

        private async Task AcceptAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                Socket client;
                try
                {
                    client = await _listener.AcceptSocketAsync(_stop.Token).ConfigureAwait(false);
                }
                catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
                {
                    return;
                }
                _ = ForwardAsync(client);
            }
        }

        private async Task ForwardAsync(Socket client)
        {
            using var server = new Socket(_target.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            _sockets[client] = _sockets[server] = true;
            try
            {
                await server.ConnectAsync(_target, _stop.Token).ConfigureAwait(false);
                await Task.WhenAll(PumpAsync(client, server), PumpAsync(server, client)).ConfigureAwait(false);
            }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException or IOException)
            {
            }
            finally
            {
                _sockets.TryRemove(client, out _);
                _sockets.TryRemove(server, out _);
                client.Dispose();
            }
        }

        private async Task PumpAsync(Socket from, Socket to)
        {
            var buffer = new byte[65536];
            int read;
            while ((read = await from.ReceiveAsync(buffer, _stop.Token).ConfigureAwait(false)) > 0)
                await to.SendAsync(buffer.AsMemory(0, read), _stop.Token).ConfigureAwait(false);
            to.Shutdown(SocketShutdown.Send);
        }

        public async Task StopAsync()
        {
            _stop.Cancel();
            _listener.Stop();
            foreach (var socket in _sockets.Keys)
                socket.Dispose();
            await _accepting.ConfigureAwait(false);
        }
    }
}
