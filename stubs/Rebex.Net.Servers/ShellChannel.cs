// Stands in for the file-server library's ShellChannel (Rebex.Net.Servers): the streams of one SSH "session"
// channel for an exec or shell request (stdin/stdout over the channel, stderr as extended data).
using System.Text;
using Microsoft.DevTunnels.Ssh;
using SshBuffer = Microsoft.DevTunnels.Ssh.Buffer;

namespace Rebex.Net.Servers;

public class ShellChannel
{
    private readonly SshConnection _connection;
    private readonly SshChannel _channel;
    private int _closed;

    internal ShellChannel(SshConnection connection, SshChannel channel)
    {
        _connection = connection;
        _channel = channel;
        Stream = new SshStream(channel);
    }

    internal SshStream Stream { get; }

    /// <summary>The virtual directory the command runs in.</summary>
    public string CurrentDirectory { get; set; } = "/";
    public string? Term { get; internal set; }
    public int Columns { get; internal set; } = 80;
    public int Rows { get; internal set; } = 24;

    // The handlers may dispose these streams: that neither closes the channel nor loses the exit status.
    public Stream GetInputStream() => new ChannelStream(this, false);
    public Stream GetOutputStream() => new ChannelStream(this, false);
    public Stream GetErrorStream() => new ChannelStream(this, true);

    internal async Task CloseAsync(int? exitStatus)
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0 || _channel.IsClosed)
            return;
        try
        {
            await (exitStatus is { } status ? _channel.CloseAsync(unchecked((uint)status)) : _channel.CloseAsync()).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // The client or the end of the session closed the channel first.
        }
    }

    /// <summary>Splits an exec command line into words as a POSIX shell does (quotes and backslashes).</summary>
    internal static string[] SplitCommandLine(string commandLine)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        bool inWord = false;
        char quote = '\0';
        for (int i = 0; i < commandLine.Length; i++)
        {
            char c = commandLine[i];
            if (quote != '\0' && c == quote)
                quote = '\0';
            else if (quote == '\'')
                word.Append(c);
            else if (c == '\\' && i + 1 < commandLine.Length && (quote == '\0' || commandLine[i + 1] is '"' or '\\' or '$' or '`'))
                word.Append(commandLine[++i]);
            else if (quote == '\0' && c is '\'' or '"')
                (quote, inWord) = (c, true);
            else if (quote == '\0' && char.IsWhiteSpace(c))
            {
                if (inWord)
                    words.Add(word.ToString());
                word.Clear();
                inWord = false;
            }
            else
                (inWord, _) = (true, word.Append(c));
        }
        if (inWord)
            words.Add(word.ToString());
        return words.ToArray();
    }

    /// <summary>The channel's data, or (stderr) its extended data, without closing the channel on dispose.</summary>
    internal sealed class ChannelStream(ShellChannel owner, bool stderr) : Stream
    {
        public override bool CanRead => !stderr;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => owner.Stream.Flush();
        public override int Read(byte[] buffer, int offset, int count) => stderr ? throw new NotSupportedException() : owner.Stream.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => WriteAsync(buffer, offset, count).GetAwaiter().GetResult();

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            stderr ? throw new NotSupportedException() : owner.Stream.ReadAsync(buffer, offset, count, cancellationToken);

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (!stderr)
            {
                await owner.Stream.WriteAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
                return;
            }
            // Sent in pieces no larger than the channel's packet size.
            for (int sent = 0; sent < count; sent += 16384)
            {
                var data = SshBuffer.From(buffer, offset + sent, Math.Min(16384, count - sent)).Copy();
                await owner._connection.Send(new ExtendedDataMessage(owner._channel.RemoteChannelId, data)).ConfigureAwait(false);
            }
        }
    }
}
