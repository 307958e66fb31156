using Rebex.BuruSftp;
using Rebex.SftpServer.ConsoleApp;

namespace burusftp
{
    /// <summary>
    /// Gives each signed-in session its file system (the user's path mappings under /mount),
    /// serves SFTP on it and hands exec requests to the subsystem listener.
    /// </summary>
    public partial class FileSystemProviderFactory(ISubsystemEventListener listener)
    {
        private readonly object _lock = new();

        /// <summary>The session's file system, made on first use and kept on the session (disposed at disconnect).</summary>
        public VirtualFileServer GetFileSystem(SessionInfo session)
        {
            var context = session.Context as ExecutionContext ?? throw new InvalidOperationException("Session is not signed in.");
            lock (_lock)
                return (VirtualFileServer)(session.FileSystem ??= new VirtualFileServer(context.Policies.Mappings));
        }

        /// <summary>Tells the subsystem listener the session ended; its file system is disposed by the caller.</summary>
        public void Free(SessionInfo session) => listener.OnDisposed(session);

        public async Task ServeSftpAsync(FileServer server, SessionInfo session, Stream channel)
        {
            using var context = SessionContext.CreateFrom(new SafeSession(server, session, channel, GetFileSystem(session)), null);
            await context.Server.RunAsync(context).ConfigureAwait(false);
        }

        public void OnCommand(FileServer server, Session session)
        {
            var context = SessionContext.CreateFrom(new SafeSession(server, session.Info, Stream.Null, GetFileSystem(session.Info)), null);
            listener.OnSession(session, context);
        }
    }
}
