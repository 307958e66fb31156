namespace Rebex.SftpServer;

using Rebex.SftpServer.Services;

public enum NodeType
{
    File,
    Directory,
}

/// <summary>An absolute path in the virtual tree, e.g. "/mount/data/a.txt".</summary>
public sealed record NodePath(string FullPath);

public class FileSystemNode
{
    public FileSystemNode(NodePath path, NodeType nodeType)
    {
        Path = path;
        NodeType = nodeType;
    }

    public NodePath Path { get; }

    public NodeType NodeType { get; }

    public object? Tag { get; set; }
}

public class NodeEventArgs(FileSystemNode node) : EventArgs
{
    public FileSystemNode Node { get; } = node;
}

public class NodeRenamedEventArgs(FileSystemNode oldNode, FileSystemNode newNode) : EventArgs
{
    public FileSystemNode OldNode { get; } = oldNode;
    public FileSystemNode NewNode { get; } = newNode;
}

public class NodeMovedEventArgs(FileSystemNode sourceNode, FileSystemNode node) : EventArgs
{
    public FileSystemNode SourceNode { get; } = sourceNode;
    public FileSystemNode Node { get; } = node;
}

/// <summary>Raises the changes made through a virtual file server.</summary>
public class FileSystemNotifier
{
    public event EventHandler<NodeEventArgs>? Created;
    public event EventHandler<NodeEventArgs>? Deleted;
    public event EventHandler<NodeRenamedEventArgs>? Renamed;
    public event EventHandler<NodeMovedEventArgs>? Moved;

    internal void OnCreated(FileSystemNode node) => Created?.Invoke(this, new NodeEventArgs(node));

    internal void OnDeleted(FileSystemNode node) => Deleted?.Invoke(this, new NodeEventArgs(node));

    /// <summary>A change of name within one directory is a rename; anything else is a move.</summary>
    internal void OnRenamedOrMoved(FileSystemNode oldNode, FileSystemNode newNode)
    {
        var oldDir = oldNode.Path.FullPath[..oldNode.Path.FullPath.LastIndexOf('/')];
        var newDir = newNode.Path.FullPath[..newNode.Path.FullPath.LastIndexOf('/')];
        if (oldDir == newDir) Renamed?.Invoke(this, new NodeRenamedEventArgs(oldNode, newNode));
        else Moved?.Invoke(this, new NodeMovedEventArgs(oldNode, newNode));
    }
}

public static class LockHelper
{
    public static T Read<T>(ReaderWriterLockSlim rwLock, Func<T> read)
    {
        rwLock.EnterReadLock();
        try { return read(); }
        finally { rwLock.ExitReadLock(); }
    }

    public static void Write(ReaderWriterLockSlim rwLock, Action write)
    {
        rwLock.EnterWriteLock();
        try { write(); }
        finally { rwLock.ExitWriteLock(); }
    }
}

public static class DisposableHelpers
{
    /// <summary>Takes the value out of the field, leaving null behind; only the first caller gets it.</summary>
    public static T? TakeOwnership<T>(ref T field) where T : class => Interlocked.Exchange(ref field, null!);
}

/// <summary>A directory of the virtual tree; backed by a physical folder when PhysicalPath is set.</summary>
public class SystemDirectory : IDisposable
{
    public FileSystemNode Root { get; } = new(new NodePath("/"), NodeType.Directory);

    public virtual string? PhysicalPath => null;

    public virtual void Dispose()
    {
    }
}

/// <summary>A physical folder whose content is reachable as is; rights are checked by the permission callbacks.</summary>
public class FullAccessDirectory(string physicalPath) : SystemDirectory
{
    public override string? PhysicalPath { get; } = Path.GetFullPath(physicalPath);
}

/// <summary>An empty directory with no physical backing: it can be listed, nothing can be stored in it.</summary>
public class RestrictedDirectory : SystemDirectory
{
}

/// <summary>The root of a virtual tree made of mounted directories.</summary>
public class RootDirectory : SystemDirectory
{
    private readonly Dictionary<string, SystemDirectory> _mounts = new(StringComparer.Ordinal);

    public FileSystemNotifier Notifier { get; } = new();

    public void AddMount(string path, SystemDirectory directory)
    {
        lock (_mounts)
            if (!_mounts.TryAdd(path, directory)) throw new InvalidOperationException($"Path '{path}' is already mounted.");
    }

    public void RemoveMount(string path)
    {
        lock (_mounts) _mounts.Remove(path);
    }

    /// <summary>The mount holding the path (the longest mounted prefix) and the rest of the path below it.</summary>
    public (SystemDirectory Directory, string Relative)? FindMount(string path)
    {
        lock (_mounts)
            return _mounts.Where(m => path == m.Key || path.StartsWith(m.Key + "/", StringComparison.Ordinal))
                .OrderByDescending(m => m.Key.Length)
                .Select(m => ((SystemDirectory, string)?)(m.Value, path.Substring(m.Key.Length).TrimStart('/')))
                .FirstOrDefault();
    }

    /// <summary>Names of the directories that exist below the path only because something is mounted deeper.</summary>
    public string[] GetVirtualChildren(string path)
    {
        var prefix = path == "/" ? "/" : path + "/";
        lock (_mounts)
            return _mounts.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal) && k.Length > prefix.Length)
                .Select(k => k.Substring(prefix.Length).Split('/')[0]).Distinct().ToArray();
    }
}

/// <summary>One entry of the virtual tree.</summary>
public sealed record FileSystemEntry(string Name, bool IsDirectory, long Length, DateTime LastAccessUtc, DateTime LastWriteUtc);

/// <summary>File operations on a virtual tree; paths are absolute virtual paths. Changes are raised on the root's notifier.</summary>
public class VirtualServer(RootDirectory root) : IDisposable
{
    public FileSystemNotifier Notifier => root.Notifier;

    /// <summary>The physical path of a virtual path, or null when the path lies in no physical folder.</summary>
    public string? GetPhysicalPath(string path)
    {
        if (root.FindMount(path) is not { } mount || mount.Directory.PhysicalPath is not { } physical) return null;
        var full = Path.GetFullPath(Path.Combine(physical, mount.Relative));
        var rootPath = Path.TrimEndingDirectorySeparator(physical);
        if (full != rootPath && !full.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("Path is outside of its mount.");
        return full;
    }

    public FileSystemEntry? GetEntry(string path)
    {
        var name = path == "/" ? "/" : path.Substring(path.LastIndexOf('/') + 1);
        var physical = GetPhysicalPath(path);
        if (physical is not null)
        {
            if (File.Exists(physical))
            {
                var f = new FileInfo(physical);
                return new FileSystemEntry(name, false, f.Length, f.LastAccessTimeUtc, f.LastWriteTimeUtc);
            }
            if (Directory.Exists(physical))
            {
                var d = new DirectoryInfo(physical);
                return new FileSystemEntry(name, true, 0, d.LastAccessTimeUtc, d.LastWriteTimeUtc);
            }
        }
        // A virtual directory: a mount point without a physical folder, or a parent of mount points.
        var isVirtual = path == "/" || root.FindMount(path) is (RestrictedDirectory, "") || root.GetVirtualChildren(path).Length > 0;
        return isVirtual && physical is null ? new FileSystemEntry(name, true, 0, DateTime.UtcNow, DateTime.UtcNow) : null;
    }

    public IEnumerable<FileSystemEntry> List(string path)
    {
        var entries = new Dictionary<string, FileSystemEntry>();
        var physical = GetPhysicalPath(path);
        if (physical is not null)
            foreach (var info in new DirectoryInfo(physical).EnumerateFileSystemInfos())
                entries[info.Name] = new FileSystemEntry(info.Name, info is DirectoryInfo, (info as FileInfo)?.Length ?? 0, info.LastAccessTimeUtc, info.LastWriteTimeUtc);
        foreach (var child in root.GetVirtualChildren(path))
            if (!entries.ContainsKey(child))
                entries[child] = GetEntry(Combine(path, child)) ?? new FileSystemEntry(child, true, 0, DateTime.UtcNow, DateTime.UtcNow);
        return entries.Values;
    }

    public Stream Open(string path, FileMode mode, FileAccess access)
    {
        var physical = RequirePhysical(path);
        var existed = File.Exists(physical);
        var stream = new FileStream(physical, mode, access, FileShare.ReadWrite | FileShare.Delete);
        if (!existed) Notifier.OnCreated(Node(path, NodeType.File));
        return stream;
    }

    public void CreateDirectory(string path)
    {
        var physical = RequirePhysical(path);
        if (Directory.Exists(physical) || File.Exists(physical)) throw new IOException("Already exists.");
        Directory.CreateDirectory(physical);
        Notifier.OnCreated(Node(path, NodeType.Directory));
    }

    public void DeleteFile(string path)
    {
        var physical = RequirePhysical(path);
        if (!File.Exists(physical)) throw new FileNotFoundException();
        File.Delete(physical);
        Notifier.OnDeleted(Node(path, NodeType.File));
    }

    public void DeleteDirectory(string path)
    {
        var physical = RequirePhysical(path);
        if (root.FindMount(path) is (_, "")) throw new UnauthorizedAccessException("A mount point cannot be removed.");
        Directory.Delete(physical, false);
        Notifier.OnDeleted(Node(path, NodeType.Directory));
    }

    public void Rename(string oldPath, string newPath)
    {
        var source = RequirePhysical(oldPath);
        var target = RequirePhysical(newPath);
        if (File.Exists(target) || Directory.Exists(target)) throw new IOException("Target already exists.");
        if (Directory.Exists(source))
        {
            if (root.FindMount(oldPath) is (_, "")) throw new UnauthorizedAccessException("A mount point cannot be renamed.");
            Directory.Move(source, target);
            Notifier.OnRenamedOrMoved(Node(oldPath, NodeType.Directory), Node(newPath, NodeType.Directory));
        }
        else
        {
            File.Move(source, target);
            Notifier.OnRenamedOrMoved(Node(oldPath, NodeType.File), Node(newPath, NodeType.File));
        }
    }

    public void SetTimes(string path, DateTime lastAccessUtc, DateTime lastWriteUtc)
    {
        var physical = RequirePhysical(path);
        File.SetLastAccessTimeUtc(physical, lastAccessUtc);
        File.SetLastWriteTimeUtc(physical, lastWriteUtc);
    }

    public static string Combine(string dir, string name) => dir == "/" ? "/" + name : dir + "/" + name;

    private string RequirePhysical(string path) => GetPhysicalPath(path) ?? throw new UnauthorizedAccessException("Path is read-only.");

    private static FileSystemNode Node(string path, NodeType type) => new(new NodePath(path), type);

    public void Dispose()
    {
    }
}

public static class VirtualServerFactory
{
    public static VirtualServer Create(RootDirectory root) => new(root);
}

/// <summary>Holds what a running file server tracks about its tree.</summary>
public class RuntimeContentProvider
{
    public FileTreeTracker Tracker { get; } = new();
}

/// <summary>Feeds the changes made through a virtual server to the tracker of its content provider.</summary>
public sealed class SessionListener(VirtualServer server, RuntimeContentProvider provider) : IDisposable
{
    private readonly FileTreeTrackerBinding _binding = new(server.Notifier, provider.Tracker);

    public void Dispose() => _binding.Dispose();
}
