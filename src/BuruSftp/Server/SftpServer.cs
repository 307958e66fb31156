using System.Buffers.Binary;
using System.Text;
using Rebex.SftpServer;
using Serilog;

namespace Rebex.BuruSftp
{
    /// <summary>
    /// Serves SFTP version 3 over one session's channel, on the session's file system. Every
    /// operation is put to the permission callbacks first; requests are answered in order.
    /// </summary>
    public sealed class SftpServer : IDisposable
    {
        private const byte Init = 1, Version = 2, Open = 3, Close = 4, Read = 5, Write = 6, LStat = 7, FStat = 8, SetStat = 9,
            FSetStat = 10, OpenDir = 11, ReadDir = 12, Remove = 13, MkDir = 14, RmDir = 15, RealPath = 16, Stat = 17, Rename = 18,
            Status = 101, HandleReply = 102, Data = 103, Name = 104, Attrs = 105;
        private const uint Ok = 0, Eof = 1, NoSuchFile = 2, PermissionDenied = 3, Failure = 4, BadMessage = 5, Unsupported = 8;
        private const uint PRead = 1, PWrite = 2, PAppend = 4, PCreate = 8, PTruncate = 0x10, PExclusive = 0x20;
        private const uint ASize = 1, AUidGid = 2, APermissions = 4, ATimes = 8, AExtended = 0x80000000;

        private readonly Stream _channel;
        private readonly Dictionary<string, object> _handles = new();
        private int _lastHandle;
        private SessionContext _context = null!;

        public SftpServer(Stream channel)
        {
            _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        }

        /// <summary>The client path a session starts in.</summary>
        public string HomePath => "/";

        private SafeSession Session => _context.Session;
        private VirtualServer Files => _context.FileSystem.Server;

        public async Task RunAsync(SessionContext context)
        {
            _context = context;
            var header = new byte[4];
            try
            {
                while (true)
                {
                    await _channel.ReadExactlyAsync(header).ConfigureAwait(false);
                    var length = BinaryPrimitives.ReadUInt32BigEndian(header);
                    if (length is 0 or > 4 * 1024 * 1024) throw new InvalidDataException("Invalid SFTP packet length.");
                    var packet = new byte[length];
                    await _channel.ReadExactlyAsync(packet).ConfigureAwait(false);
                    var reply = Process(new Reader(packet));
                    await _channel.WriteAsync(reply).ConfigureAwait(false);
                    await _channel.FlushAsync().ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is EndOfStreamException or IOException or ObjectDisposedException)
            {
                Log.Debug("Session {SessionId}: SFTP channel closed.", Session.SessionId);
            }
            finally
            {
                CloseAll();
            }
        }

        private byte[] Process(Reader r)
        {
            var type = r.Byte();
            if (type == Init) return new Writer(Version).UInt32(3).ToPacket();
            var id = r.UInt32();
            try
            {
                return type switch
                {
                    RealPath => NameReply(id, new[] { (Full(r.String()), (FileSystemEntry?)null) }),
                    Stat or LStat => AttrsReply(id, StatEntry(Full(r.String()))),
                    FStat => AttrsReply(id, FileStat(r.String())),
                    Open => OpenFile(id, Full(r.String()), r.UInt32()),
                    Close => CloseHandle(id, r.String()),
                    Read => ReadFile(id, GetHandle<FileHandle>(r.String()), r.UInt64(), r.UInt32()),
                    Write => WriteFile(id, GetHandle<FileHandle>(r.String()), r.UInt64(), r.Bytes()),
                    OpenDir => OpenDirectory(id, Full(r.String())),
                    ReadDir => ReadDirectory(id, GetHandle<DirectoryHandle>(r.String())),
                    SetStat => SetAttributes(id, Full(r.String()), r),
                    FSetStat => SetAttributes(id, GetHandle<FileHandle>(r.String()).Path, r),
                    Remove => Change(id, Full(r.String()), FileSystemOperation.Delete, FileSystemObjectType.File, Files.DeleteFile),
                    MkDir => Change(id, Full(r.String()), FileSystemOperation.Create, FileSystemObjectType.Directory, Files.CreateDirectory),
                    RmDir => Change(id, Full(r.String()), FileSystemOperation.Delete, FileSystemObjectType.Directory, Files.DeleteDirectory),
                    Rename => RenameEntry(id, Full(r.String()), Full(r.String())),
                    _ => StatusReply(id, Unsupported, "Operation not supported."),
                };
            }
            catch (Exception ex)
            {
                var code = ex switch
                {
                    FileNotFoundException or DirectoryNotFoundException => NoSuchFile,
                    UnauthorizedAccessException => PermissionDenied,
                    IndexOutOfRangeException or ArgumentOutOfRangeException => BadMessage,
                    _ => Failure,
                };
                Log.Debug("Session {SessionId}: SFTP request {Type} failed: {Message}", Session.SessionId, type, ex.Message);
                return StatusReply(id, code, ex.Message);
            }
        }

        private string Full(string path) => _context.GetFullPath(path);

        private static string Virtual(string path) => FileSystemContext.ToVirtualPath(path);

        private FileSystemEntry Entry(string path) => Files.GetEntry(Virtual(path)) ?? throw new FileNotFoundException("No such file.");

        private FileSystemEntry StatEntry(string path)
        {
            var entry = Entry(path);
            if (!Session.IsAllowed(path, FileSystemOperation.List, entry.IsDirectory ? FileSystemObjectType.Directory : FileSystemObjectType.File))
                throw new UnauthorizedAccessException("Permission denied.");
            return entry;
        }

        /// <summary>Asks the permission callbacks and logs the access; a refusal answers "permission denied".</summary>
        private void Demand(string path, FileSystemOperation operation, FileSystemObjectType objectType)
        {
            if (!Session.IsAllowed(path, operation, objectType)) throw new UnauthorizedAccessException("Permission denied.");
            Session.Server.RaiseAccess(new AccessEventArgs(Session.Info, path, operation));
        }

        private byte[] OpenFile(uint id, string path, uint flags)
        {
            var entry = Files.GetEntry(Virtual(path));
            if (entry is { IsDirectory: true }) throw new UnauthorizedAccessException("Is a directory.");
            var writing = (flags & (PWrite | PAppend)) != 0;
            if (entry is null && (flags & PCreate) == 0) throw new FileNotFoundException("No such file.");
            if ((flags & PRead) != 0 || !writing) Demand(path, FileSystemOperation.Read, FileSystemObjectType.File);
            if (writing) Demand(path, entry is null ? FileSystemOperation.Create : FileSystemOperation.Write, FileSystemObjectType.File);

            var access = writing ? (flags & PRead) != 0 ? FileAccess.ReadWrite : FileAccess.Write : FileAccess.Read;
            var mode = (flags & PCreate) != 0
                ? (flags & PExclusive) != 0 ? FileMode.CreateNew : (flags & PTruncate) != 0 ? FileMode.Create : FileMode.OpenOrCreate
                : (flags & PTruncate) != 0 ? FileMode.Truncate : FileMode.Open;
            var stream = Files.Open(Virtual(path), mode, access);
            return HandleReplyFor(id, new FileHandle(path, stream, (flags & PAppend) != 0));
        }

        private byte[] ReadFile(uint id, FileHandle handle, ulong offset, uint length)
        {
            var buffer = new byte[Math.Min(length, 256 * 1024)];
            handle.Stream.Position = (long)offset;
            var count = handle.Stream.Read(buffer, 0, buffer.Length);
            if (count == 0) return StatusReply(id, Eof, "End of file.");
            handle.BytesRead += count;
            return new Writer(Data).UInt32(id).Bytes(buffer.AsSpan(0, count)).ToPacket();
        }

        private byte[] WriteFile(uint id, FileHandle handle, ulong offset, byte[] data)
        {
            handle.Stream.Position = handle.Append ? handle.Stream.Length : (long)offset;
            handle.Stream.Write(data);
            handle.BytesWritten += data.Length;
            return StatusReply(id, Ok, "");
        }

        private FileSystemEntry FileStat(string handleId)
        {
            var handle = GetHandle<FileHandle>(handleId);
            handle.Stream.Flush();
            return Entry(handle.Path) with { Length = handle.Stream.Length };
        }

        private byte[] CloseHandle(uint id, string handleId)
        {
            if (!_handles.Remove(handleId, out var handle)) throw new ArgumentOutOfRangeException(nameof(handleId), "Invalid handle.");
            if (handle is FileHandle file) Complete(file);
            return StatusReply(id, Ok, "");
        }

        private void Complete(FileHandle file)
        {
            file.Stream.Dispose();
            if (file.BytesWritten > 0)
                Session.Server.RaiseUploadCompleted(new FileTransferCompletedEventArgs(Session.Info, file.Path, file.BytesWritten));
            else if (file.BytesRead > 0)
                Session.Server.RaiseDownloadCompleted(new FileTransferCompletedEventArgs(Session.Info, file.Path, file.BytesRead));
        }

        private byte[] OpenDirectory(uint id, string path)
        {
            if (!Entry(path).IsDirectory) throw new FileNotFoundException("Not a directory.");
            Demand(path, FileSystemOperation.List, FileSystemObjectType.Directory);
            return HandleReplyFor(id, new DirectoryHandle(path, new Queue<FileSystemEntry>(Files.List(Virtual(path)))));
        }

        private byte[] ReadDirectory(uint id, DirectoryHandle handle)
        {
            if (handle.Entries.Count == 0) return StatusReply(id, Eof, "No more files.");
            var batch = new List<(string, FileSystemEntry?)>();
            while (batch.Count < 100 && handle.Entries.TryDequeue(out var entry)) batch.Add((entry.Name, entry));
            return NameReply(id, batch);
        }

        private byte[] SetAttributes(uint id, string path, Reader r)
        {
            var entry = Entry(path);
            var flags = r.UInt32();
            long? size = (flags & ASize) != 0 ? (long)r.UInt64() : null;
            if ((flags & AUidGid) != 0) { r.UInt32(); r.UInt32(); }
            if ((flags & APermissions) != 0) r.UInt32();
            (uint Access, uint Modify)? times = (flags & ATimes) != 0 ? (r.UInt32(), r.UInt32()) : null;
            if (size is null && times is null) return StatusReply(id, Ok, "");

            Demand(path, FileSystemOperation.SetAttributes, entry.IsDirectory ? FileSystemObjectType.Directory : FileSystemObjectType.File);
            if (size is { } length && !entry.IsDirectory)
                using (var stream = Files.Open(Virtual(path), FileMode.Open, FileAccess.Write)) stream.SetLength(length);
            if (times is { } t)
                Files.SetTimes(Virtual(path), DateTime.UnixEpoch.AddSeconds(t.Access), DateTime.UnixEpoch.AddSeconds(t.Modify));
            return StatusReply(id, Ok, "");
        }

        private byte[] Change(uint id, string path, FileSystemOperation operation, FileSystemObjectType objectType, Action<string> change)
        {
            Demand(path, operation, objectType);
            change(Virtual(path));
            return StatusReply(id, Ok, "");
        }

        private byte[] RenameEntry(uint id, string oldPath, string newPath)
        {
            var type = Entry(oldPath).IsDirectory ? FileSystemObjectType.Directory : FileSystemObjectType.File;
            Demand(oldPath, FileSystemOperation.Rename, type);
            Demand(newPath, FileSystemOperation.Create, type);
            Files.Rename(Virtual(oldPath), Virtual(newPath));
            return StatusReply(id, Ok, "");
        }

        private T GetHandle<T>(string handleId) where T : class =>
            _handles.GetValueOrDefault(handleId) as T ?? throw new ArgumentOutOfRangeException(nameof(handleId), "Invalid handle.");

        private byte[] HandleReplyFor(uint id, object handle)
        {
            var handleId = (++_lastHandle).ToString();
            _handles.Add(handleId, handle);
            return new Writer(HandleReply).UInt32(id).String(handleId).ToPacket();
        }

        private static byte[] StatusReply(uint id, uint code, string message) =>
            new Writer(Status).UInt32(id).UInt32(code).String(message).String("").ToPacket();

        private static byte[] AttrsReply(uint id, FileSystemEntry entry) => WriteAttrs(new Writer(Attrs).UInt32(id), entry).ToPacket();

        private static byte[] NameReply(uint id, IReadOnlyCollection<(string Name, FileSystemEntry? Entry)> names)
        {
            var w = new Writer(Name).UInt32(id).UInt32((uint)names.Count);
            foreach (var (name, entry) in names)
            {
                w.String(name);
                if (entry is null)
                {
                    w.String(name).UInt32(0);
                    continue;
                }
                w.String($"{(entry.IsDirectory ? "drwxr-xr-x" : "-rw-r--r--")} 1 user group {entry.Length,10} {entry.LastWriteUtc:MMM dd HH:mm} {name}");
                WriteAttrs(w, entry);
            }
            return w.ToPacket();
        }

        private static Writer WriteAttrs(Writer w, FileSystemEntry entry) => w
            .UInt32(ASize | APermissions | ATimes)
            .UInt64((ulong)entry.Length)
            .UInt32(entry.IsDirectory ? 0x41EDu : 0x81A4u)
            .UInt32(UnixTime(entry.LastAccessUtc))
            .UInt32(UnixTime(entry.LastWriteUtc));

        private static uint UnixTime(DateTime utc) => (uint)Math.Clamp((utc - DateTime.UnixEpoch).TotalSeconds, 0, uint.MaxValue);

        private void CloseAll()
        {
            foreach (var handle in _handles.Values.OfType<FileHandle>()) Complete(handle);
            _handles.Clear();
        }

        public void Dispose()
        {
            if (_context is not null) CloseAll();
        }

        private sealed class FileHandle(string path, Stream stream, bool append)
        {
            public string Path { get; } = path;
            public Stream Stream { get; } = stream;
            public bool Append { get; } = append;
            public long BytesRead { get; set; }
            public long BytesWritten { get; set; }
        }

        private sealed record DirectoryHandle(string Path, Queue<FileSystemEntry> Entries);

        private sealed class Reader(byte[] data)
        {
            private int _position;

            public byte Byte() => data[_position++];

            public uint UInt32()
            {
                var value = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(_position, 4));
                _position += 4;
                return value;
            }

            public ulong UInt64() => ((ulong)UInt32() << 32) | UInt32();

            public byte[] Bytes()
            {
                var length = (int)UInt32();
                var value = data.AsSpan(_position, length).ToArray();
                _position += length;
                return value;
            }

            public string String() => Encoding.UTF8.GetString(Bytes());
        }

        private sealed class Writer
        {
            private readonly MemoryStream _buffer = new();

            public Writer(byte type)
            {
                _buffer.Write(new byte[4]);
                _buffer.WriteByte(type);
            }

            public Writer UInt32(uint value)
            {
                Span<byte> bytes = stackalloc byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
                _buffer.Write(bytes);
                return this;
            }

            public Writer UInt64(ulong value) => UInt32((uint)(value >> 32)).UInt32((uint)value);

            public Writer Bytes(ReadOnlySpan<byte> value)
            {
                UInt32((uint)value.Length);
                _buffer.Write(value);
                return this;
            }

            public Writer String(string value) => Bytes(Encoding.UTF8.GetBytes(value));

            public byte[] ToPacket()
            {
                var packet = _buffer.ToArray();
                BinaryPrimitives.WriteUInt32BigEndian(packet, (uint)packet.Length - 4);
                return packet;
            }
        }
    }
}
