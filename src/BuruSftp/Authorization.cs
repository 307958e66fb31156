using System.Net;
using Rebex.SftpServer.Terminal;
using Rebex.SftpServer.Users;
using Serilog;

namespace burusftp
{
    /// <summary>What a session carries between sign-in rounds: the credentials accepted so far.</summary>
    public record AuthData(CredentialType CredentialType, IDisposable? RefreshToken);

    public record AuthenticationEvent(string Username, IPEndPoint RemoteEndPoint, CredentialType CredentialType);

    public enum AuthenticationStatus
    {
        Success,
        TryNext,
        NotFound,
        Error,
        InvalidCredential,
        UserLockedOut,
        ServiceDisabled,
    }

    public record AuthenticationResult(AuthenticationStatus Status, UserData? User, CredentialType CredentialType, IDisposable? RefreshToken = null);

    public record TerminalPolicy(ShellType? Type);

    /// <summary>
    /// What a session may do: the credential offered in a sign-in round and, once the user is
    /// known, the user's path mappings and terminal settings.
    /// </summary>
    public class AuthorizationPolicy
    {
        public string? Password { get; init; }
        public byte[]? PublicKey { get; init; }
        public IReadOnlyList<RuntimeConfig.PathMapping> Mappings { get; init; } = Array.Empty<RuntimeConfig.PathMapping>();
        public TerminalPolicy Terminal { get; init; } = new((ShellType?)null);
        public UserData? User { get; init; }

        public static AuthorizationPolicy FromAuthority(AuthenticatingEventArgs e) => new() { Password = e.Password, PublicKey = e.PublicKey };

        public static AuthorizationPolicy ForUser(UserData user) => new() { Mappings = user.PathMappings.ToArray(), Terminal = new(user.Shell.Type), User = user };
    }

    /// <summary>The context a signed-in session runs in.</summary>
    public class ExecutionContext : HostCredentials
    {
        private ExecutionContext(UserData user, IDisposable? refreshToken)
        {
            User = user;
            RefreshToken = refreshToken;
            Policies = AuthorizationPolicy.ForUser(user);
        }

        public UserData User { get; }
        public string Username => User.Name;
        public AuthorizationPolicy Policies { get; }
        public IDisposable? RefreshToken { get; }
        public string? KnownPassword { get; init; }

        public static ExecutionContext FromUser(UserData user, IDisposable? refreshToken) => new(user, refreshToken);
    }

    /// <summary>Writes log events with a fixed prefix and its values, e.g. the session id.</summary>
    public class ContextLogger(ILogger logger, string prefix, object[] values)
    {
        public void Information(string template, params object?[] args) => logger.Information(prefix + template, values.Concat(args).ToArray());
        public void Warning(string template, params object?[] args) => logger.Warning(prefix + template, values.Concat(args).ToArray());
    }

    public interface IAuthorization
    {
        AuthenticationResult Authenticate(ContextLogger logger, AuthenticationEvent authEvent, AuthorizationPolicy policies);
    }

    /// <summary>
    /// Checks a password against the user's stored salted hash and a public key against the
    /// user's authorized keys. A method set to Required must pass before access is granted, so a
    /// user requiring both signs in over two rounds.
    /// </summary>
    public class UserAuthorization(IUserManager users, IUserLockoutService lockout) : IAuthorization
    {
        public AuthenticationResult Authenticate(ContextLogger logger, AuthenticationEvent authEvent, AuthorizationPolicy policies)
        {
            var done = authEvent.CredentialType;
            if (!users.TryGetUserData(authEvent.Username, out var user))
            {
                logger.Information("User {User:l} not found.", authEvent.Username);
                return new(AuthenticationStatus.NotFound, null, done);
            }
            if (lockout.IsLocked(user.Name))
            {
                logger.Warning("User {User:l} is locked out.", user.Name);
                return new(AuthenticationStatus.UserLockedOut, null, done);
            }
            if (!IsOn(user.PasswordAuth) && !IsOn(user.KeyAuth))
                return new(AuthenticationStatus.ServiceDisabled, null, done);

            CredentialType offered;
            bool valid;
            if (policies.PublicKey is { } key)
            {
                offered = CredentialType.PublicKey;
                valid = IsOn(user.KeyAuth) && user.AuthorizedKeys.Any(k => k.Blob.AsSpan().SequenceEqual(key));
            }
            else if (policies.Password is { } password)
            {
                offered = CredentialType.Password;
                valid = IsOn(user.PasswordAuth) && user.Password is { } hash && hash.Verify(password);
            }
            else
            {
                return new(AuthenticationStatus.InvalidCredential, null, done);
            }

            if (!valid)
            {
                logger.Information("User {User:l}: invalid {Credential}.", user.Name, offered);
                return new(AuthenticationStatus.InvalidCredential, null, done);
            }

            done |= offered;
            if (user.PasswordAuth == AuthenticationMode.Required && !done.HasFlag(CredentialType.Password)
                || user.KeyAuth == AuthenticationMode.Required && !done.HasFlag(CredentialType.PublicKey))
                return new(AuthenticationStatus.TryNext, null, done);

            logger.Information("User {User:l} authenticated by {Credential}.", user.Name, done);
            return new(AuthenticationStatus.Success, user, done);
        }

        private static bool IsOn(AuthenticationMode mode) => mode is AuthenticationMode.Required or AuthenticationMode.Allowed;
    }

    public interface IPermissions
    {
        bool IsAllowed(string path, FileSystemOperation operation, FileSystemObjectType objectType, AuthorizationPolicy policies);
    }

    /// <summary>
    /// Grants an operation by the rights of the mapping that holds the path (the longest matching
    /// virtual path). Outside every mapping only the virtual folders above the mappings can be
    /// listed.
    /// </summary>
    public class UserPermissions : IPermissions
    {
        public bool IsAllowed(string path, FileSystemOperation operation, FileSystemObjectType objectType, AuthorizationPolicy policies)
        {
            var mapping = policies.Mappings
                .Select(m => (Mapping: m, Root: "/" + m.VirtualPath.Trim('/')))
                .Where(m => m.Root == "/" || path == m.Root || path.StartsWith(m.Root + "/", StringComparison.Ordinal))
                .OrderByDescending(m => m.Root.Length)
                .Select(m => m.Mapping)
                .FirstOrDefault();
            if (mapping is null) return operation == FileSystemOperation.List && objectType == FileSystemObjectType.Directory;

            var rights = mapping.FileAccess;
            return operation switch
            {
                FileSystemOperation.List or FileSystemOperation.Read => rights.HasFlag(FileAccessRights.Read),
                FileSystemOperation.Create => rights.HasFlag(FileAccessRights.Create),
                FileSystemOperation.Delete or FileSystemOperation.Rename => rights.HasFlag(FileAccessRights.Delete),
                _ => rights.HasFlag(FileAccessRights.Write),
            };
        }
    }
}
