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
        private readonly Dictionary<SessionInfo, VirtualFileServer> _fileSystems = new();

        public VirtualFileServer GetFileSystem(SessionInfo session)
        {
            var context = session.Context as ExecutionContext ?? throw new InvalidOperationException("Session is not signed in.");
            lock (_fileSystems)
            {
                if (!_fileSystems.TryGetValue(session, out var fileSystem))
                {
                    fileSystem = new VirtualFileServer(context.Policies.Mappings);
                    _fileSystems.Add(session, fileSystem);
                    session.FileSystem = fileSystem;
                }
                return fileSystem;
            }
        }

        /// <summary>Forgets the session; its file system is disposed by the caller.</summary>
        public void Free(SessionInfo session)
        {
            lock (_fileSystems) _fileSystems.Remove(session);
            listener.OnDisposed(session);
        }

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
