using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Rebex.SftpServer.Services;

using Serilog;

/// <summary>
/// Tracks known file and directory paths as two sorted sets, compared case-insensitively, so
/// "/mount/A" and "/mount/a" count as the same entry. All reads and writes go through treeLock.
/// </summary>
public class FileTreeTracker
{
    private readonly SortedSet<string> files = new(StringComparer.OrdinalIgnoreCase);
    private readonly SortedSet<string> directories = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// NoRecursion: the Core helpers call each other and recurse while the write lock is already
    /// held, so they must never take the lock themselves.
    /// </summary>
    private readonly ReaderWriterLockSlim treeLock = new(LockRecursionPolicy.NoRecursion);

    /// <summary>
    ///     Tests whether a directory is part of the tree or not. This operation
    ///     should be called in case one get a authorization result without
    ///     a tree node value, which means user request has path not
    ///     represented in our data tree.
    /// </summary>
    /// <returns>Presence of the directory in the tree</returns>
    public bool ContainsDirectory(string path) => LockHelper.Read(treeLock, () =>
    {
        // The caller's path gets "/mount" prepended and its trailing slashes trimmed, so "/docs/"
        // looks up "/mount/docs". A path of "/" trims to "" and looks up "/mount".
        var fullPath = "/mount" + TrimTrailingSlash(path);
        return directories.Contains(fullPath);
    });

    /// <summary>
    ///     Tests whether a file is part of the tree or not. This operation
    ///     should be called in case one get a authorization result without
    ///     a tree node value, which means user request has path not
    ///     represented in our data tree.
    /// </summary>
    /// <returns>Presence of the file in the tree</returns>
    public bool ContainsFile(string path) => LockHelper.Read(treeLock, () =>
    {
        // Unlike ContainsDirectory, no trailing slash is trimmed here, so the file path must match
        // its tracked form exactly.
        var fullPath = "/mount" + path;
        return files.Contains(fullPath);
    });

    public void AddFile(NodePath path)
    {
        LockHelper.Write(treeLock, () =>
        {
            var fullPath = path.FullPath;
            if (files.Add(fullPath))
                Log.Debug("Added new file to tracker: {Path:l}", fullPath);
            else
                Log.Debug("File entry not added - already tracked: {Path:l}", fullPath);
        });
    }

    public void AddDirectory(NodePath path)
    {
        LockHelper.Write(treeLock, () =>
        {
            var fullPath = path.FullPath;
            if (directories.Add(fullPath))
                Log.Debug("Added new directory to tracker: {Path:l}", fullPath);
            else
                Log.Debug("Directory entry not added - already tracked: {Path:l}", fullPath);
        });
    }

    public void RemoveFile(NodePath path)
    {
        LockHelper.Write(treeLock, () => RemoveFileCore(path.FullPath));
    }

    public void RemoveDirectory(NodePath path)
    {
        LockHelper.Write(treeLock, () => RemoveDirectoryCore(path.FullPath));
    }

    /// <summary>
    /// Children are removed before the directory itself. A child is matched by the prefix path +
    /// "/", so removing "/a" leaves "/ab" in place.
    /// </summary>
    private void RemoveDirectoryCore(string path)
    {
        string child;
        while ((child = directories.FirstOrDefault(p => p.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase))!) != null) RemoveDirectoryCore(child);

        // ToArray copies the matches first, because the set cannot be modified while it is being
        // enumerated.
        foreach (var file in files.Where(p => p.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)).ToArray())
            RemoveFileCore(file);

        if (directories.Remove(path))
            Log.Debug("Removed directory from tracker: {Path:l}", path);
    }

    private void RemoveFileCore(string path)
    {
        if (files.Remove(path)) Log.Debug("Removed file from tracker: {Path:l}", path);
    }

    /// <summary>
    /// The old entry is removed first, and the new one is added last only if the old one was
    /// tracked. Descendants move even when the directory itself was never tracked.
    /// </summary>
    private void MoveDirectoryCore(string oldPath, string newPath)
    {
        var wasTracked = directories.Remove(oldPath);
        string child;
        while ((child = directories.FirstOrDefault(p => p.StartsWith(oldPath + "/", StringComparison.OrdinalIgnoreCase))!) != null) MoveDirectoryCore(child, newPath + "/" + child.Substring(oldPath.Length + 1, child.Length - (oldPath.Length + 1)));

        foreach (var file in files.Where(p => p.StartsWith(oldPath + "/", StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            var movedFile = newPath + "/" + file.Substring(oldPath.Length + 1, file.Length - (oldPath.Length + 1));
            MoveFileCore(file, movedFile);
        }

        if (wasTracked) directories.Add(newPath);
    }

    public void MoveDirectory(NodePath oldPath, NodePath newPath)
    {
        LockHelper.Write(treeLock, () => MoveDirectoryCore(oldPath.FullPath, newPath.FullPath));
    }

    private void MoveFileCore(string oldPath, string newPath)
    {
        // A file that was not tracked under oldPath is not added under newPath. If newPath is
        // already tracked, the old entry is still dropped.
        if (files.Remove(oldPath))
        {
            if (files.Add(newPath))
                Log.Debug("Tracked file {OldPath:l} moved to: {NewPath:l}", oldPath, newPath);
            else
                Log.Debug("New file path not added - already tracked: {NewPath:l}", newPath);
        }
    }

    private static string TrimTrailingSlash(string path)
    {
        return path.TrimEnd('/');
    }

    public void MoveFile(NodePath oldPath, NodePath newPath)
    {
        LockHelper.Write(treeLock, () => MoveFileCore(oldPath.FullPath, newPath.FullPath));
    }
}
