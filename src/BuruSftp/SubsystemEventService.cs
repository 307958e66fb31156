/*
 * Writes an access log line for each login, logout, path access and completed upload or download
 * on a server. Subscribe attaches the handlers and returns a disposable that detaches them again.
 */
using Serilog;
using System;
using System.Net;

namespace Rebex.BuruSftp
{
    public class SubsystemEventService
    {
        public const string HideKey = "#####";
        private readonly ILogger _log;

        public SubsystemEventService()
        {
            // Every entry from this logger carries an Access property with a null value.
            _log = Serilog.Log.ForContext("Access", null);
        }

        public IDisposable Subscribe(BuruServer server)
        {
            ArgumentNullException.ThrowIfNull(server, nameof(server));
            server.DownloadCompleted += OnDownloadCompleted;
            server.UploadCompleted += OnUploadCompleted;
            server.Access += OnAccess;
            server.LoginSuccessful += OnLogin;
            server.Logout += OnLogout;

            // Disposing the result removes exactly the handlers added above; until then the server
            // keeps this service referenced.
            return new Nito.Disposables.Disposable(Disposing);

            void Disposing()
            {
                server.DownloadCompleted -= OnDownloadCompleted;
                server.UploadCompleted -= OnUploadCompleted;
                server.Access -= OnAccess;
                server.LoginSuccessful -= OnLogin;
                server.Logout -= OnLogout;
            }
        }

        private void OnLogout(object? sender, LogoutEventArgs e)
        {
            Log(e.Session, "logout");
        }

        private void OnLogin(object? sender, LoginEventArgs e)
        {
            // Login arguments carry the user name and address directly, so the session-info
            // overload is bypassed.
            Log(e.Session.SessionId, e.UserName, e.IP, "login");
        }

        private void OnAccess(object? sender, AccessEventArgs e)
        {
            var pathPart = e.Path;
            // The access mode is logged by its enum name.
            Log(e.Session, "access", pathPart, e.AccessMode.ToString());
        }

        private void OnUploadCompleted(object? sender, FileTransferCompletedEventArgs e)
        {
            Log(e.Session, "upload", e.Path, e.Size);
        }

        private void OnDownloadCompleted(object? sender, FileTransferCompletedEventArgs e)
        {
            Log(e.Session, "download", e.Path, e.Size);
        }

        private void Log(SessionInfo session, string eventName, params object[] eventArgs)
        {
            Log(session.SessionId, session.UserName, session.IP, eventName, eventArgs);
        }

        private void Log(int sessionId, string userName, IPAddress ip, string eventName, params object[] eventArgs)
        {
            // The :l format writes user, address and event without quotes, and the extra arguments
            // are logged as one array.
            _log.Information("Session {Session}: User {User:l} IP [{IPAddress:l}] performing {Event:l}: {Args}", sessionId, userName, ip, eventName, eventArgs);
        }
    }
}
