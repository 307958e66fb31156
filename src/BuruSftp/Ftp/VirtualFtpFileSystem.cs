using FubarDev.FtpServer.BackgroundTransfer;
using FubarDev.FtpServer.FileSystem;
using FubarDev.FtpServer.FileSystem.Error;
using FubarDev.FtpServer.FileSystem.Generic;
using Rebex.SftpServer;
using Rebex.SftpServer.ConsoleApp;

namespace burusftp;

/// <summary>
/// An FTP session's view of the user's virtual file system (the same one SFTP serves, client "/" is
/// <see cref="Rebex.BuruSftp.SessionContext.MountDir"/>); each operation asks the server's permission handlers first.
/// </summary>
internal sealed class VirtualFtpFileSystem(VirtualServer fs, FileServer server, SessionInfo session) : IUnixFileSystem
{
    private static readonly IUnixPermissions Permissions = new GenericUnixPermissions(
        new GenericAccessMode(true, true, true), new GenericAccessMode(true, false, true), new GenericAccessMode(false, false, false));

    /// <summary>The file system of a logged-in session, or null when the user's FTP flag is off.</summary>
    public static IUnixFileSystem? Create(FileSystemProviderFactory factory, FileServer server, SessionInfo session)
    {
        if (session.Context is not burusftp.ExecutionContext { User.FtpEnabled: true } context)
        {
            Serilog.Log.Information("Session {SessionId}: FTP is not enabled for user {User}.", session.SessionId, session.UserName);
            return null;
        }
        return new VirtualFtpFileSystem(factory.GetFileSystem(session).Server, server, session);
    }

    public bool SupportsAppend => true;
    public bool SupportsNonEmptyDirectoryDelete => false;
    public StringComparer FileSystemEntryComparer => StringComparer.Ordinal;
    public IUnixDirectoryEntry Root { get; } = new Directory("/");

    public Task<IReadOnlyList<IUnixFileSystemEntry>> GetEntriesAsync(IUnixDirectoryEntry directoryEntry, CancellationToken cancellationToken)
    {
        var path = PathOf(directoryEntry);
        Check(path, FileSystemOperation.List, FileSystemObjectType.Directory);
        return Task.FromResult<IReadOnlyList<IUnixFileSystemEntry>>(fs.List(Virtual(path)).Select(e => ToEntry(Combine(path, e.Name), e)).ToList());
    }

    public Task<IUnixFileSystemEntry?> GetEntryByNameAsync(IUnixDirectoryEntry directoryEntry, string name, CancellationToken cancellationToken)
    {
        var path = Combine(PathOf(directoryEntry), name);
        return Task.FromResult(fs.GetEntry(Virtual(path)) is { } entry ? ToEntry(path, entry) : null);
    }

    public Task<IUnixFileSystemEntry> MoveAsync(IUnixDirectoryEntry parent, IUnixFileSystemEntry source, IUnixDirectoryEntry target, string fileName, CancellationToken cancellationToken)
    {
        var from = PathOf(source);
        var to = Combine(PathOf(target), fileName);
        Check(from, FileSystemOperation.Rename, TypeOf(source));
        Check(to, FileSystemOperation.Create, TypeOf(source));
        fs.Rename(Virtual(from), Virtual(to));
        return Task.FromResult(ToEntry(to, fs.GetEntry(Virtual(to))!));
    }

    public Task UnlinkAsync(IUnixFileSystemEntry entry, CancellationToken cancellationToken)
    {
        var path = PathOf(entry);
        Check(path, FileSystemOperation.Delete, TypeOf(entry));
        if (entry is IUnixDirectoryEntry)
            fs.DeleteDirectory(Virtual(path));
        else
            fs.DeleteFile(Virtual(path));
        return Task.CompletedTask;
    }

    public Task<IUnixDirectoryEntry> CreateDirectoryAsync(IUnixDirectoryEntry targetDirectory, string directoryName, CancellationToken cancellationToken)
    {
        var path = Combine(PathOf(targetDirectory), directoryName);
        Check(path, FileSystemOperation.Create, FileSystemObjectType.Directory);
        fs.CreateDirectory(Virtual(path));
        return Task.FromResult<IUnixDirectoryEntry>(new Directory(path));
    }

    public Task<Stream> OpenReadAsync(IUnixFileEntry fileEntry, long startPosition, CancellationToken cancellationToken)
    {
        var path = PathOf(fileEntry);
        Check(path, FileSystemOperation.Read, FileSystemObjectType.File);
        var stream = fs.Open(Virtual(path), FileMode.Open, FileAccess.Read);
        stream.Seek(startPosition, SeekOrigin.Begin);
        server.RaiseDownloadCompleted(new FileTransferCompletedEventArgs(session, path, stream.Length - startPosition));
        return Task.FromResult(stream);
    }

    public Task<IBackgroundTransfer?> AppendAsync(IUnixFileEntry fileEntry, long? startPosition, Stream data, CancellationToken cancellationToken) =>
        WriteAsync(PathOf(fileEntry), FileSystemOperation.Write, FileMode.OpenOrCreate, startPosition ?? long.MaxValue, data, cancellationToken);

    public Task<IBackgroundTransfer?> CreateAsync(IUnixDirectoryEntry targetDirectory, string fileName, Stream data, CancellationToken cancellationToken) =>
        WriteAsync(Combine(PathOf(targetDirectory), fileName), FileSystemOperation.Create, FileMode.Create, 0, data, cancellationToken);

    public Task<IBackgroundTransfer?> ReplaceAsync(IUnixFileEntry fileEntry, Stream data, CancellationToken cancellationToken) =>
        WriteAsync(PathOf(fileEntry), FileSystemOperation.Write, FileMode.Create, 0, data, cancellationToken);

    public Task<IUnixFileSystemEntry> SetMacTimeAsync(IUnixFileSystemEntry entry, DateTimeOffset? modify, DateTimeOffset? access, DateTimeOffset? create, CancellationToken cancellationToken)
    {
        var path = PathOf(entry);
        Check(path, FileSystemOperation.SetAttributes, TypeOf(entry));
        var current = fs.GetEntry(Virtual(path)) ?? throw new FileUnavailableException(path);
        fs.SetTimes(Virtual(path), access?.UtcDateTime ?? current.LastAccessUtc, modify?.UtcDateTime ?? current.LastWriteUtc);
        return Task.FromResult(ToEntry(path, fs.GetEntry(Virtual(path))!));
    }

    private async Task<IBackgroundTransfer?> WriteAsync(string path, FileSystemOperation operation, FileMode mode, long position, Stream data, CancellationToken cancellationToken)
    {
        Check(path, operation, FileSystemObjectType.File);
        await using (var stream = fs.Open(Virtual(path), mode, FileAccess.Write))
        {
            stream.Seek(Math.Min(position, stream.Length), SeekOrigin.Begin);
            await data.CopyToAsync(stream, cancellationToken).ConfigureAwait(false);
            stream.SetLength(stream.Position);
            server.RaiseUploadCompleted(new FileTransferCompletedEventArgs(session, path, stream.Length));
        }
        return null;
    }

    private void Check(string path, FileSystemOperation operation, FileSystemObjectType type)
    {
        if (!server.RaisePermission(session, path, operation, type))
            throw new FileUnavailableException($"{path}: permission denied.");
    }

    private static string Virtual(string path) => Rebex.BuruSftp.FileSystemContext.ToVirtualPath(path);

    private static string Combine(string directory, string name) => name.StartsWith('/') ? name : directory.TrimEnd('/') + "/" + name;

    private static string PathOf(IUnixFileSystemEntry entry) => ((IPathEntry)entry).Path;

    private static FileSystemObjectType TypeOf(IUnixFileSystemEntry entry) =>
        entry is IUnixDirectoryEntry ? FileSystemObjectType.Directory : FileSystemObjectType.File;

    private static IUnixFileSystemEntry ToEntry(string path, FileSystemEntry entry) =>
        entry.IsDirectory ? new Directory(path, entry.LastWriteUtc) : new File(path, entry.Length, entry.LastWriteUtc);

    private interface IPathEntry
    {
        string Path { get; }
    }

    private record Entry(string Path, DateTime? LastWriteUtc) : IPathEntry
    {
        public string Name => Path == "/" ? "" : Path.Substring(Path.LastIndexOf('/') + 1);
        public IUnixPermissions Permissions => VirtualFtpFileSystem.Permissions;
        public DateTimeOffset? LastWriteTime => LastWriteUtc is { } t ? new DateTimeOffset(t, TimeSpan.Zero) : null;
        public DateTimeOffset? CreatedTime => null;
        public long NumberOfLinks => 1;
        public string Owner => "owner";
        public string Group => "group";
    }

    private sealed record Directory(string Path, DateTime? LastWriteUtc = null) : Entry(Path, LastWriteUtc), IUnixDirectoryEntry
    {
        public bool IsRoot => Path == "/";
        public bool IsDeletable => !IsRoot;
    }

    private sealed record File(string Path, long Size, DateTime? LastWriteUtc) : Entry(Path, LastWriteUtc), IUnixFileEntry;
}
