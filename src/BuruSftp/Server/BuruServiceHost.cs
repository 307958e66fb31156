using burusftp;
using Serilog;

namespace Rebex.BuruSftp
{
    /// <summary>Builds the configured servers and hooks the event log and access log on each.</summary>
    public class BuruServiceHost : BuruServiceHostBase
    {
        private readonly MainConfigurator _configurator;
        private readonly ServerEventListener _listener;
        private readonly SubsystemEventService _services;

        public BuruServiceHost(MainConfigurator configurator, ServerEventListener listener, SubsystemEventService services)
        {
            _configurator = configurator;
            _listener = listener;
            _services = services;
        }

        public override async Task<BuruServer[]> CreateRunners()
        {
            var servers = await _configurator.Load().ConfigureAwait(false);
            foreach (var server in servers) ApplyOptions(_listener, _services, server);
            return servers;
        }
    }

    /// <summary>Writes the server's connection events to the log.</summary>
    public class ServerEventListener
    {
        public void OnLogin(object? sender, LoginEventArgs e) =>
            Log.Information("Session {SessionId}: User {User:l} logged in from {IP}.", e.Session.SessionId, e.UserName, e.IP);

        public void OnLoginFailed(object? sender, LoginEventArgs e) =>
            Log.Warning("Session {SessionId}: Login of user {User:l} from {IP} failed.", e.Session.SessionId, e.UserName, e.IP);

        public void OnLogout(object? sender, LogoutEventArgs e) =>
            Log.Information("Session {SessionId}: User {User:l} logged out.", e.Session.SessionId, e.Session.UserName);

        public void OnDisconnected(object? sender, DisconnectedEventArgs e) =>
            Log.Debug("Session {SessionId}: Client disconnected.", e.Context.SessionId);

        public void OnAccess(object? sender, AccessEventArgs e) =>
            Log.Debug("Session {SessionId}: {Mode} {Path:l}", e.Session.SessionId, e.AccessMode, e.Path);
    }
}
