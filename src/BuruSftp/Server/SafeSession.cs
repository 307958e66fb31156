using Rebex.SftpServer.ConsoleApp;

namespace Rebex.BuruSftp
{
    /// <summary>One signed-in session as the project's code sees it: its channel, file system and permission checks.</summary>
    public sealed class SafeSession(FileServer server, SessionInfo info, Stream channel, VirtualFileServer fileSystem)
    {
        public FileServer Server { get; } = server;
        public SessionInfo Info { get; } = info;
        public Stream Channel { get; } = channel;
        public VirtualFileServer FileSystem { get; } = fileSystem;
        public int SessionId => Info.SessionId;

        /// <summary>The physical path of a client path ("/data/a.txt"), or null outside every physical folder.</summary>
        public string? GetNativePath(string path) => FileSystem.Server.GetPhysicalPath(FileSystemContext.ToVirtualPath(FileSystemContext.Normalize("/", path)));

        public bool IsAllowed(string path, FileSystemOperation operation, FileSystemObjectType objectType) =>
            Server.RaisePermission(Info, path, operation, objectType);
    }

    /// <summary>A session's view of its file system: the mount directory and the current directory.</summary>
    public class FileSystemContext
    {
        private readonly Dictionary<string, object?> _data = new();

        protected FileSystemContext(VirtualFileServer fileSystem, string? currentDirectory)
        {
            FileSystem = fileSystem;
            CurrentDirectory = currentDirectory ?? "/";
        }

        public VirtualFileServer FileSystem { get; }
        public string MountDir { get; private set; } = SessionContext.MountDir;
        public string CurrentDirectory { get; private set; }

        protected void ChangeDirectory(string? path, string mountDir)
        {
            MountDir = mountDir;
            CurrentDirectory = Normalize("/", path ?? "/");
        }

        public void SetData(string key, object? value) => _data[key] = value;

        /// <summary>The absolute client path of a path relative to the current directory; ".." stops at "/".</summary>
        public string GetFullPath(string path) => Normalize(CurrentDirectory, path);

        public static string Normalize(string current, string path)
        {
            var parts = new List<string>();
            foreach (var part in (path.StartsWith('/') ? path : current + "/" + path).Split('/'))
            {
                if (part is "" or ".") continue;
                if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else parts.Add(part);
            }
            return "/" + string.Join('/', parts);
        }

        /// <summary>The path in the virtual tree: client "/" is the mount directory.</summary>
        public static string ToVirtualPath(string clientPath) => clientPath == "/" ? SessionContext.MountDir : SessionContext.MountDir + clientPath;
    }
}
