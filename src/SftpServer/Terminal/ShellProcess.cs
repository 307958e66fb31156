using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using Rebex.BuruSftp;

namespace Rebex.SftpServer.Terminal;

/// <summary>
/// A process run on an SSH channel: client data in, its output and exit status out.
/// </summary>
public interface IProcess
{
    string Name { get; }
    int MaxPayloadSize { get; }
    int ProcessId { get; }
    Type Type { get; }
    Task CompletionTask { get; }
    Task InitializationTask { get; }
    void InitializeTerm(string term, int x, int y);
    Task InitializeAsync(ProcessChannel channel, string? commandLine);
    Task StartAsync();
    ValueTask WritePacketAsync(PacketSegment<byte> data);
    Task EndOfStreamAsync();
    Task CloseAsync();
}

public readonly record struct PacketSegment<T>(T[]? Array, int Offset, int Count);

/// <summary>
/// The channel side of a process: where its output and error go, and its exit status once it has ended and
/// all its output was sent.
/// </summary>
public sealed class ProcessChannel(Stream output, Stream error)
{
    private readonly TaskCompletionSource<int> exit = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Stream Output => output;
    public Stream Error => error;
    public Task<int> ExitTask => exit.Task;

    public void Exit(int status) => exit.TrySetResult(status);
}

public record ShellProcessInfo(int ProcessId, string FileName, string WorkingDirectory);

public class ShellProcess(Process process) : IDisposable
{
    public Task WaitForExitAsync() => process.WaitForExitAsync();

    public void Dispose()
    {
        try
        {
            if (!process.HasExited)
                process.Kill(true);
        }
        catch (InvalidOperationException)
        {
        }
        process.Dispose();
    }
}

/// <summary>
/// A shell process; its window size is set when its terminal starts.
/// </summary>
public sealed class LinuxShellProcess(Process process) : ShellProcess(process)
{
    public short Columns { get; private set; }
    public short Rows { get; private set; }

    public void SetWindowSize(short columns, short rows)
    {
        Columns = columns;
        Rows = rows;
    }
}

public sealed class ShellProcessResult
{
    private const string Script = "/usr/bin/script";

    public required ShellProcess ShellProcess { get; init; }
    public required PipeStream Input { get; init; }
    public required ShellProcessInfo Shell { get; init; }

    /// <summary>
    /// Starts <paramref name="commandLine"/> in <paramref name="homeDirectory"/>: a shell executable as the shell, anything
    /// else as a command of <c>/bin/sh -c</c>. With a terminal it runs on a pseudo-terminal of <c>script</c>, which
    /// echoes, translates line ends and merges error output as a terminal does.
    /// </summary>
    public static Task<ShellProcessResult> CreateAsync(string? term, int x, int y, ClientEnvironment? environment,
        ProcessChannel channel, string commandLine, string homeDirectory)
    {
        var isShell = File.Exists(commandLine);
        string[] command = isShell ? [commandLine] : ["/bin/sh", "-c", commandLine];
        if (term != null && File.Exists(Script))
        {
            var line = new StringBuilder(x > 0 && y > 0 ? $"stty cols {x} rows {y} 2>/dev/null; " : "");
            if (isShell)
                ShellQuoting.AppendQuoted(commandLine, line.Append("exec "));
            else
                line.Append(commandLine);
            command = [Script, "-qfec", line.ToString(), "/dev/null"];
        }
        var info = new ProcessStartInfo(command[0], command.Skip(1))
        {
            WorkingDirectory = homeDirectory,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var (key, value) in environment?.Variables ?? new Dictionary<string, string>())
            info.Environment[key] = value;
        info.Environment["HOME"] = homeDirectory;
        info.Environment["SHELL"] = "/bin/sh";
        info.Environment["TERM"] = term ?? "dumb";

        var process = Process.Start(info)!;
        PipeHelper.CreatePipe(out var input, out var inputWriter, 0);
        _ = PipeHelper.CopyToStreamAsync(input, process.StandardInput.BaseStream, true)
            .ContinueWith(_ => process.StandardInput.Close(), TaskScheduler.Default);
        var output = PipeHelper.CopyToStreamAsync(process.StandardOutput.BaseStream, channel.Output, false);
        var error = PipeHelper.CopyToStreamAsync(process.StandardError.BaseStream, channel.Error, false);
        _ = Task.WhenAll(output, error, process.WaitForExitAsync())
            .ContinueWith(_ => channel.Exit(process.ExitCode), TaskScheduler.Default);

        return Task.FromResult(new ShellProcessResult
        {
            ShellProcess = OperatingSystem.IsWindows() ? new ShellProcess(process) : new LinuxShellProcess(process),
            Input = inputWriter,
            Shell = new ShellProcessInfo(process.Id, info.FileName, homeDirectory),
        });
    }
}
