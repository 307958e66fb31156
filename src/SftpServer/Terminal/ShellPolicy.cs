using burusftp;
using Rebex.BuruSftp;
using Rebex.SftpServer.Users;

namespace Rebex.SftpServer.Terminal;

/// <summary>
/// Whether a terminal may run under the account of the service process itself (root or SYSTEM) when no user
/// identity is impersonated (config <c>sshShell.allowSystemAccount</c>).
/// </summary>
public class ShellPolicy(BuruSftpConfiguration options)
{
    public bool AllowSystemAccount(UserIdentity? identity) =>
        identity != null || options.Terminal.AllowSystemAccount || Environment.UserName is not ("root" or "SYSTEM");
}

public class ProcessCreationPolicy(ShellPolicy shellPolicy)
{
    public bool IsAllowed(ShellType? requested) => requested != ShellType.None && shellPolicy.AllowSystemAccount(null);
}

/// <summary>
/// Server-wide shell defaults that apply where a user's own shell settings are empty.
/// </summary>
public class DefaultSettings(BuruSftpConfiguration options)
{
    public ShellType ShellType { get; } = options.Terminal.Type.GetValueOrDefault();
    public string Home { get; } = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) is { Length: > 0 } home ? home : "/";
    public string Shell { get; } = OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh";
}

public record AuthenticationPreferences(ShellType? ShellType, string? Home, string? Shell)
{
    public AuthenticationPreferences WithDefaults(DefaultSettings defaults) =>
        new(ShellType ?? defaults.ShellType, Home ?? defaults.Home, Shell ?? defaults.Shell);
}

public static class ShellPreferencesExtensions
{
    extension(UserData user)
    {
        public AuthenticationPreferences AuthenticationPreferences => new(user.Shell.Type, user.Shell.HomeDirectory, user.Shell.Path);
    }

    public static ShellAuthenticationPolicy ToAuthenticationPolicy(this IProcessAuthenticationResult result) => new(result);
}

/// <summary>
/// What the client's session asks of a process: the shell type in effect and the variables it sets.
/// </summary>
public record ClientEnvironment(ShellType? ShellType, IReadOnlyDictionary<string, string> Variables);

public interface IProcessAuthenticationResult
{
    Rebex.Sftp.Terminal? CreateProcess();
}

public interface IProcessAuthenticationHandler
{
    Result<IProcessAuthenticationResult> GetAuthenticationResult(User userInfo, ClientEnvironment? environment);
}

public interface IShell
{
    Result<IProcessAuthenticationResult> GetAuthenticationPolicy(AuthorizationPolicy policies, string? knownPassword);
}

/// <summary>
/// The operating-system shell: the authentication handler decides from the user's shell settings.
/// </summary>
public class OsShell(IProcessAuthenticationHandler handler) : IShell
{
    public Result<IProcessAuthenticationResult> GetAuthenticationPolicy(AuthorizationPolicy policies, string? knownPassword)
    {
        var user = policies.User ?? throw new InvalidOperationException("No user is signed in.");
        var variables = new Dictionary<string, string> { ["USER"] = user.Name, ["LOGNAME"] = user.Name };
        return handler.GetAuthenticationResult(user, new ClientEnvironment(policies.Terminal.Type, variables));
    }
}

public interface HostCredentials
{
    string Username { get; }
}

public sealed record UserPassword(string? Password);

public interface IAuthenticationPolicy
{
    IProcess? CreateProcess();
}

public sealed class ShellAuthenticationPolicy(IProcessAuthenticationResult result) : IAuthenticationPolicy
{
    public IProcess? CreateProcess() => result.CreateProcess();
}

public static class TerminalAuthentication
{
    public delegate bool AuthenticationProvider(HostCredentials credentials, UserPassword password, out IAuthenticationPolicy policy, out string message);

    /// <summary>Decides whether a signed-in session may start a terminal, set once when the servers are built.</summary>
    public static AuthenticationProvider? Provider { get; set; }
}
