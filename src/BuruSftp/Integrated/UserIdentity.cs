using Microsoft.Win32.SafeHandles;

namespace Rebex.BuruSftp
{
    /// <summary>
    /// The account an instance or a session runs as; the access token exists only where Windows logon does.
    /// </summary>
    public sealed class UserIdentity : IDisposable
    {
        public UserIdentity(string username, string? password = null, SafeAccessTokenHandle? accessToken = null)
        {
            Username = username;
            Password = password;
            AccessToken = accessToken;
        }

        public string Username { get; }
        public string? Password { get; }
        public SafeAccessTokenHandle? AccessToken { get; }

        public void Dispose() => AccessToken?.Dispose();
    }
}

namespace Rebex.SftpServer.Users
{
    [Flags]
    public enum CredentialType
    {
        None = 0,
        Password = 1,
        PublicKey = 2,
        KeyboardInteractive = 4
    }

    public sealed record ImpersonationInfo(string? UserName);
}
