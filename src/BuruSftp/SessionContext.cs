/*
 * Holds the state of one SFTP session. It wraps the session's file system with the server's home
 * path mounted at /mount and owns an SFTP server over the session's channel. When a Windows
 * identity is given, it also stores a delegate that runs work impersonating that identity. Dispose
 * releases the server and the identity only once.
 */
using Microsoft.Win32.SafeHandles;
using Rebex.Security.Certificates;
using System;
using System.Security.Principal;
using System.Threading;

namespace Rebex.BuruSftp
{
    /// <summary>
    /// Represents context associated with each SFTP session.
    /// </summary>
    public class SessionContext : FileSystemContext, IDisposable
    {
        /// <summary>
        /// The virtual directory at which the server's home path is placed.
        /// </summary>
        public const string MountDir = "/mount";

        /// <summary>
        /// Gets the SSH session.
        /// </summary>
        public SafeSession Session { get; private set; }

        /// <summary>
        /// Gets the SFTP server used by the session.
        /// </summary>
        public SftpServer Server { get; private set; }

        /// <summary>
        /// Gets Windows user identity for the session, if any.
        /// </summary>
        public UserIdentity? WindowsIdentity => _homeIdentity;

        /// <summary>
        /// The first Dispose sets this to 1; Interlocked.Exchange turns repeated or concurrent
        /// calls into no-ops.
        /// </summary>
        private int _disposed;
        private readonly UserIdentity? _homeIdentity;

        private SessionContext(SafeSession session, SftpServer server, UserIdentity? windowsIdentity)
            : base(session.FileSystem, null)
        {
            Session = session;

            // Mounting uses the server argument, because the Server property is assigned only on
            // the next line.
            ChangeDirectory(server.HomePath, MountDir);
            Server = server;

            _homeIdentity = windowsIdentity;
            // The delegate is stored under the RunImpersonatedFunc data key; without an identity
            // no delegate is set.
            if (_homeIdentity != null)
                this.SetData("RunImpersonatedFunc", CreateImpersonationDelegate(_homeIdentity.AccessToken));
        }

        /// <summary>
        /// Creates a new <see cref="SessionContext"/> from a given <see cref="SafeSession"/> and Windows user identity.
        /// </summary>
        /// <param name="session">The <see cref="SafeSession"/> to use in the context.</param>
        /// <param name="windowsIdentity">The Windows user identity of the session, or <c>null</c>.</param>
        public static SessionContext CreateFrom(SafeSession session, UserIdentity? windowsIdentity)
        {
            var server = new SftpServer(session.Channel);
            return new SessionContext(session, server, windowsIdentity);
        }

        /// <summary>
        /// Disposes the <see cref="SessionContext"/>, releasing any resources.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;

            Server.Dispose();
            // The context owns the identity, so the identity is disposed together with the
            // context.
            _homeIdentity?.Dispose();
        }

        internal static Func<Func<object?>, object?> CreateImpersonationDelegate(SafeAccessTokenHandle accessToken)
        {
            // Each call runs the action under the captured token and returns the action's result.
            object? Invoke(Func<object?> action)
            {
                return System.Security.Principal.WindowsIdentity.RunImpersonated(accessToken, action);
            }
            return Invoke;
        }
    }
}
