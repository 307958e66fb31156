using System.Text;
using Rebex.BuruSftp;
using Rebex.SftpServer.Terminal;

namespace burusftp
{
    public partial class FileSystemProviderFactory
    {
        /// <summary>
        /// The server's own (virtual) shell: <c>pwd</c>, <c>cd</c>, <c>ls</c> and <c>exit</c> over the session's virtual
        /// file system, one command for an exec request, a prompt per line otherwise.
        /// </summary>
        public void PrepareShell(FileServer server, ShellStartingEventArgs e, ExecutionContext context)
        {
            var session = new SafeSession(server, e.Session, Stream.Null, GetFileSystem(e.Session));
            var channel = e.Channel;
            e.Runner = () => Task.Run(() => new VirtualShell(session, channel).Run(e.Command));
        }
    }
}

namespace Rebex.SftpServer.Terminal
{
    internal sealed class VirtualShell(SafeSession session, ShellChannel channel)
    {
        private readonly Stream output = channel.GetOutputStream();
        private readonly bool echo = channel.Term != null;
        private string directory = "/";
        private int status;

        public int Run(string? command)
        {
            if (command != null)
                return Execute(command) ?? status;
            var input = channel.GetInputStream();
            var line = new StringBuilder();
            Prompt();
            int b;
            while ((b = input.ReadByte()) >= 0)
            {
                if (b is '\r' or '\n')
                {
                    if (echo)
                        Write("\r\n");
                    if (Execute(line.ToString()) is { } status)
                        return status;
                    line.Clear();
                    Prompt();
                }
                else if (b is 0x7f or 0x08)
                {
                    if (line.Length > 0 && echo)
                        Write("\b \b");
                    if (line.Length > 0)
                        line.Length--;
                }
                else
                {
                    line.Append((char)b);
                    if (echo)
                        output.WriteByte((byte)b);
                }
            }
            return 0;
        }

        /// <summary>Runs one command line; returns the exit status when the shell is to end.</summary>
        private int? Execute(string commandLine)
        {
            var words = commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return null;
            var path = FileSystemContext.Normalize(directory, words.Length > 1 ? words[1] : words[0] == "cd" ? "/" : ".");
            var virtualPath = FileSystemContext.ToVirtualPath(path);
            status = 0;
            switch (words[0])
            {
                case "exit":
                    return words.Length > 1 && int.TryParse(words[1], out var code) ? code : status;
                case "pwd":
                    WriteLine(directory);
                    break;
                case "cd" when CanList(path, virtualPath):
                    directory = path;
                    break;
                case "ls" when CanList(path, virtualPath):
                    foreach (var child in session.FileSystem.Server.List(virtualPath).OrderBy(c => c.Name, StringComparer.Ordinal))
                        WriteLine(child.IsDirectory ? child.Name + "/" : child.Name);
                    break;
                case "cd" or "ls":
                    WriteLine($"{words[0]}: {words.ElementAtOrDefault(1)}: No such directory");
                    status = 1;
                    break;
                default:
                    WriteLine($"{words[0]}: command not found");
                    status = 127;
                    break;
            }
            return null;
        }

        /// <summary>A directory the session may list, by the permission checks SFTP uses.</summary>
        private bool CanList(string path, string virtualPath) => session.FileSystem.Server.GetEntry(virtualPath) is { IsDirectory: true }
            && session.IsAllowed(path, FileSystemOperation.List, FileSystemObjectType.Directory);

        private void Prompt()
        {
            if (echo)
                Write("$ ");
        }

        private void WriteLine(string text) => Write(text + (echo ? "\r\n" : "\n"));

        private void Write(string text)
        {
            output.Write(Encoding.UTF8.GetBytes(text));
            output.Flush();
        }
    }
}
