/*
 * Builds the list of file servers and supplies the event handlers they share. MainConfigurator
 * loads SSH servers first and FTP servers second, joins them into one array, and logs the
 * configured IP allow and deny rules at debug level. FileSystemProviderAuthorizationCallbacks
 * turns server events into decisions. It checks connecting clients against an IP filter and maps
 * each authentication result onto accept, retry or reject. It checks file operations against
 * permissions and releases per-session resources on disconnect. AuthData is read from the
 * authority at the start of each attempt and handed back through AddContext or
 * AllowAnotherAttempt.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Serilog;

namespace burusftp
{
    public class MainConfigurator
    {
        private readonly FtpServerConfigurator _ftpServerConfigurator;
        private readonly SshServerConfigurator _sshServerConfigurator;
        private readonly BuruSftpConfiguration _options;

        public MainConfigurator(FtpServerConfigurator ftpServerConfigurator, SshServerConfigurator sshServerConfigurator, BuruSftpConfiguration options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));
            _ftpServerConfigurator = ftpServerConfigurator ?? throw new ArgumentNullException(nameof(ftpServerConfigurator));
            _sshServerConfigurator = sshServerConfigurator ?? throw new ArgumentNullException(nameof(sshServerConfigurator));
        }

        /// <summary>
        /// SSH servers are awaited before FTP servers, so the returned array lists every SSH server
        /// ahead of every FTP server. The filter loops only report the rules; nothing in this
        /// method applies them.
        /// </summary>
        public async Task<FileServer[]> Load()
        {
            var sshFileServers = await _sshServerConfigurator.Load().ConfigureAwait(false);
            var ftpFileServers = await _ftpServerConfigurator.Load().ConfigureAwait(false);
            var fileServers = sshFileServers.Concat(ftpFileServers).ToArray();

            foreach (var allow in _options.IPFiltering.Allow)
                Log.Debug("IP Filter - Allow {allow}", allow.ToString());
            foreach (var deny in _options.IPFiltering.Deny)
                Log.Debug("IP Filter - Deny {deny}", deny.ToString());

            return fileServers;
        }
    }

    public sealed class FileSystemProviderAuthorizationCallbacks
    {
        private readonly IPAddressFilter ipFilter;
        private readonly IPermissions permissions;
        private readonly FileSystemProviderFactory providerFactory;
        private readonly IAuthorization authorization;

        public FileSystemProviderAuthorizationCallbacks(IPAddressFilter ipFilter, FileSystemProviderFactory providerFactory, IAuthorization authorization, IPermissions permissions)
        {
            this.ipFilter = ipFilter;
            this.permissions = permissions;
            this.providerFactory = providerFactory;
            this.authorization = authorization;
        }

        public FileSystemProviderFactory ProviderFactory => providerFactory;
        public void FileSystemProvider_Authenticating(object sender, AuthenticatingEventArgs e)
        {
            // On an attempt where the authority carries no data yet, an empty AuthData with the
            // default credential type and no refresh token stands in.
            var authData = (AuthData?)e.Authority.Data ?? new AuthData(default, null);
            var policies = AuthorizationPolicy.FromAuthority(e);
            var logger = new ContextLogger(Log.Logger, "Session {SessionId}: ", new object[] { e.Authority.SessionId });
            var authEvent = new AuthenticationEvent(e.Username, e.RemoteEndPoint, authData.CredentialType);
            var authResult = authorization.Authenticate(logger, authEvent, policies);

            // A refresh token already held from an earlier attempt is kept; the result's token is
            // used only when none was held, so a later attempt never replaces it.
            authData = new AuthData(authResult.CredentialType, authData.RefreshToken ?? authResult.RefreshToken);

            switch (authResult.Status)
            {
                case AuthenticationStatus.Success:
                {
                    // A success result without a user throws rather than rejecting the attempt.
                    if (authResult.User == null)
                        throw new InvalidOperationException("User is expected to be set at this point");

                    var context = ExecutionContext.FromUser(authResult.User, authData.RefreshToken);

                    e.AddContext(context, authData);
                    break;
                }
                // Passing the updated AuthData here lets the next authentication call in the
                // session see the credential type and token gathered so far.
                case AuthenticationStatus.TryNext:
                    e.AllowAnotherAttempt(authData);
                    break;
                // These statuses reject without setting Reason, unlike the locked-out and disabled
                // cases below.
                case AuthenticationStatus.NotFound:
                case AuthenticationStatus.Error:
                case AuthenticationStatus.InvalidCredential:
                    e.RejectAttempt();
                    break;
                case AuthenticationStatus.UserLockedOut:
                    e.Reason = "User is locked out.";
                    e.RejectAttempt();
                    break;
                case AuthenticationStatus.ServiceDisabled:
                    e.Reason = "Service is disabled for this user.";
                    e.RejectAttempt();
                    break;
                // Any status not listed throws, so a new AuthenticationStatus value needs its own
                // case here.
                default:
                    throw new NotSupportedException();
            }
        }

        public void FileSystemProvider_ClientConnecting(object sender, ConnectingEventArgs e)
        {
            Log.Debug("Client {ClientAddress} connecting.", e.ClientAddress);
            // The filter returns false for a blocked address; Allow is changed only then and
            // otherwise keeps its incoming value.
            if (!ipFilter(e.ClientAddress))
            {
                Log.Information("Client {ClientAddress} blocked by IP filtering rules.", e.ClientAddress);
                e.Allow = false;
            }
        }

        public void FileSystemProvider_Error(object sender, ErrorEventArgs e)
        {
            // Errors are logged only when IsGoodNews holds for them. Those for which
            // IsNormalFailure also holds get a warning with just the message; the rest are logged
            // as errors with the exception attached.
            if (e.Error.IsGoodNews())
            {
                if (e.Error.IsNormalFailure())
                {
                    Log.Warning("{Message} - User {Username} in session {SessionId} connecting from {IPAddress}",
                        e.Error?.Message, e.Session?.Username, e.SessionId, e.Session?.ClientAddress);
                }
                else
                {
                    Log.Error(e.Error, "User {Username} in session {SessionId} connecting from {IPAddress}",
                        e.Session?.Username, e.SessionId, e.Session?.ClientAddress);
                }
            }
        }

        public void FileSystemProvider_Disconnected(object sender, DisconnectedEventArgs e)
        {
            Log.Debug("Client {Username} in session {SessionId} disconnected.", e.Context.Username, e.Context.SessionId);
            // The session's refresh token and a disposable file system are disposed before the
            // context is passed to the factory's Free.
            if (e.Context.Data is AuthData authData) authData.RefreshToken?.Dispose();
            if (e.Context.FileSystem is IDisposable disposable) disposable.Dispose();
            providerFactory.Free(e.Context);
        }

        public void FileSystemProvider_Permission(object sender, PermissionEventArgs e)
        {
            Log.Information("Session {sessionId}: Attempting {op} FSO {fso} {path}", e.Context.SessionId, e.Operation, e.ObjectType, e.Path);
            // The cast requires the session's execution context to be an ExecutionContext, as
            // added on successful authentication; any other type throws InvalidCastException.
            if (permissions.IsAllowed(e.Path, e.Operation, e.ObjectType, ((ExecutionContext) e.ExecutionContext).Policies))
                e.PerformOperation();
            else
                e.DenyPermission();
        }
    }
}
