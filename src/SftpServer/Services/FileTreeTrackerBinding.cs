/*
 * Keeps a FileTreeTracker in step with a FileSystemNotifier. It subscribes to the notifier's
 * created, deleted, renamed and moved events and passes each node's path to the tracker call that
 * matches the node type. Only files and directories are handled. Any other node type makes the
 * handler throw NotSupportedException. Dispose unsubscribes once, after which the tracker gets no
 * more updates.
 */
using System;
using System.Threading;

namespace Rebex.SftpServer.Services;

public class FileTreeTrackerBinding : IDisposable
{
    /// <summary>
    /// Nullable so Dispose can clear it, and null marks the binding as disposed.
    /// </summary>
    private FileSystemNotifier? notifier;
    private readonly FileTreeTracker tracker;

    public FileTreeTrackerBinding(FileSystemNotifier notifier, FileTreeTracker tracker)
    {
        this.notifier = notifier ?? throw new ArgumentNullException(nameof(notifier));
        this.tracker = tracker ?? throw new ArgumentNullException(nameof(tracker));
        notifier.Created += OnCreated;
        notifier.Deleted += OnDeleted;
        notifier.Renamed += OnRenamed;
        notifier.Moved += OnMoved;
    }

    public void Dispose()
    {
        // The atomic exchange lets only the first Dispose call, even across threads, get the
        // notifier and unsubscribe. Later calls see null and return.
        var current = Interlocked.Exchange(ref notifier, null);
        if (current == null)
            return;
        current.Created -= OnCreated;
        current.Deleted -= OnDeleted;
        current.Renamed -= OnRenamed;
        current.Moved -= OnMoved;
    }

    private void OnCreated(object? sender, NodeEventArgs e)
    {
        switch (e.Node.NodeType)
        {
            case NodeType.File:
                tracker.AddFile(e.Node.Path);
                break;
            case NodeType.Directory:
                tracker.AddDirectory(e.Node.Path);
                break;
            default:
                throw UnsupportedNodeType(e.Node);
        }
    }

    private void OnDeleted(object? sender, NodeEventArgs e)
    {
        switch (e.Node.NodeType)
        {
            case NodeType.File:
                tracker.RemoveFile(e.Node.Path);
                break;
            case NodeType.Directory:
                // The tracker also drops every tracked file and subdirectory under the removed
                // directory.
                tracker.RemoveDirectory(e.Node.Path);
                break;
            default:
                throw UnsupportedNodeType(e.Node);
        }
    }

    private void OnRenamed(object? sender, NodeRenamedEventArgs e)
    {
        // The type comes from the new node, and the old node supplies only the source path.
        switch (e.NewNode.NodeType)
        {
            case NodeType.File:
                tracker.MoveFile(e.OldNode.Path, e.NewNode.Path);
                break;
            case NodeType.Directory:
                tracker.MoveDirectory(e.OldNode.Path, e.NewNode.Path);
                break;
            default:
                throw UnsupportedNodeType(e.NewNode);
        }
    }

    private void OnMoved(object? sender, NodeMovedEventArgs e)
    {
        switch (e.Node.NodeType)
        {
            case NodeType.File:
                tracker.MoveFile(e.SourceNode.Path, e.Node.Path);
                break;
            case NodeType.Directory:
                // The tracker re-roots every tracked descendant under the new path as well.
                tracker.MoveDirectory(e.SourceNode.Path, e.Node.Path);
                break;
            default:
                throw UnsupportedNodeType(e.Node);
        }
    }

    private static NotSupportedException UnsupportedNodeType(FileSystemNode node)
    {
        // The exception is thrown here, before the method returns, so the throw at each call site
        // only ends the default branch.
        throw new NotSupportedException($"Node type {node.NodeType} is not supported.");
    }
}
