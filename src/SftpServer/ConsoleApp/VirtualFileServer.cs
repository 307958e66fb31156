/*
 * Builds the virtual file system the server exposes: a root directory, a virtual server on it and
 * a session listener, with mounts placed under /mount. Each successful mount is pushed on a stack,
 * so Dispose removes the mounts in reverse order before disposing the root. A failure in the
 * constructor disposes whatever was built and rethrows. Once disposed, the public properties throw
 * ObjectDisposedException.
 */
namespace Rebex.SftpServer.ConsoleApp;

using System.Collections.Generic;
using System.Linq;
using Rebex.SftpServer.Config;
using Serilog;

public class VirtualFileServer : IDisposable
{
    public SystemDirectory RootFileSystem
    {
        get
        {
            ThrowIfDisposed();
            return _rootFileSystem;
        }
    }

    public VirtualServer Server
    {
        get
        {
            ThrowIfDisposed();
            return _virtualServer;
        }
    }

    public RuntimeContentProvider ContentProvider
    {
        get
        {
            ThrowIfDisposed();
            return _runtimeContentProvider;
        }
    }

    public VirtualFileServer(IReadOnlyList<RuntimeConfig.PathMapping> userMounts)
    {
        const string systemMountRoot = "/mount/";

        _rootFileSystem = new RootDirectory();
        _virtualServer = VirtualServerFactory.Create(_rootFileSystem);
        try
        {
            _sessionListener = new SessionListener(_virtualServer, _runtimeContentProvider);
            // With no user mounts, a single restricted directory is mounted at /mount.
            if (userMounts.Count <= 0)
            {
                var defaultMount = new RestrictedDirectory();
                AddMount(systemMountRoot.TrimEnd('/'), defaultMount);
                return;
            }

            // Mappings are mounted in PathComparer order. For example, a virtual path /data/
            // becomes /mount/data/ and is trimmed to /mount/data.
            foreach (var pathMapping in userMounts.OrderBy(t => t.VirtualPath, RuntimeConfig.PathMapping.PathComparer))
            {
                var physicalPath = pathMapping.PhysicalPath;
                var userMountPath = systemMountRoot + pathMapping.VirtualPath.TrimStart('/');
                Log.Debug("User mounts \"{PhysicalPath:l}\" as \"{ServerPath:l}\"", physicalPath, userMountPath);

                var mount = new FullAccessDirectory(physicalPath);
                // The tag keeps the physical path on the mount's root node.
                mount.Root.Tag = physicalPath;
                AddMount(userMountPath.TrimEnd('/'), mount);
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_rootFileSystem is null, this);

    /// <summary>
    /// A mount that the root rejects is disposed here, because it never reaches the stack that
    /// Dispose walks.
    /// </summary>
    private void AddMount(string userMountPath, SystemDirectory mount)
    {
        try
        {
            _rootFileSystem.AddMount(userMountPath, mount);
        }
        catch
        {
            mount.Dispose();
            throw;
        }

        _mounts.Push((userMountPath, mount));
    }

    public void Dispose()
    {
        // ThrowIfDisposed tests this field for null, so taking the root out of it also marks the
        // object disposed; a later Dispose with no root skips all cleanup.
        var rootFileSystem = DisposableHelpers.TakeOwnership(ref _rootFileSystem);
        if (rootFileSystem is not null)
        {
            _sessionListener?.Dispose();
            _virtualServer.Dispose();

            while (_mounts.TryPop(out var mountItem))
            {
                rootFileSystem.RemoveMount(mountItem.MountPath);
                mountItem.Mount.Dispose();
            }

            rootFileSystem.Dispose();
        }
    }

    private readonly Stack<(string MountPath, SystemDirectory Mount)> _mounts = new();

    private RootDirectory _rootFileSystem;
    private VirtualServer _virtualServer;
    private SessionListener _sessionListener;

    private RuntimeContentProvider _runtimeContentProvider = new();
}
