/*
 * Base for hosts that build configured servers. CreateServer wraps settings in a new server, and
 * ApplyOptions wires the event service and a listener onto that server and turns on verbose
 * logging.
 */
using System.Threading.Tasks;

namespace Rebex.BuruSftp
{
    public abstract class BuruServiceHostBase
    {
        public abstract Task<BuruServer[]> CreateRunners();

        public BuruServer CreateServer(ServerSettings settings)
        {
            BuruServer server = new BuruServer();
            server.Settings = settings;
            return server;
        }

        protected void ApplyOptions(ServerEventListener listener, SubsystemEventService services, BuruServer server)
        {
            var disposable = services.Subscribe(server);
            // The listener's handlers are added next to the event service's own, so events such as
            // login, logout and access reach both.
            server.LoginSuccessful += listener.OnLogin;
            server.LoginFailed += listener.OnLoginFailed;
            server.Logout += listener.OnLogout;
            server.Disconnected += listener.OnDisconnected;
            server.Access += listener.OnAccess;
            server.Options.LogLevel = ServerLogLevel.Verbose;
        }
    }
}
