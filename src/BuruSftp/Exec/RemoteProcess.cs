using System.Diagnostics;
using System.IO.Pipes;
using Microsoft.Win32.SafeHandles;

namespace Rebex.BuruSftp
{
    public static class PipeHelper
    {
        public static void CreatePipe(out PipeStream read, out PipeStream write, int bufferSize)
        {
            var server = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.None, bufferSize);
            read = server;
            write = new AnonymousPipeClientStream(PipeDirection.Out, server.ClientSafePipeHandle);
        }

        /// <summary>Copies until the end of <paramref name="source"/>, flushing each chunk; disposes the source when <paramref name="closeSource"/>.</summary>
        public static async Task CopyToStreamAsync(Stream source, Stream target, bool closeSource)
        {
            try
            {
                var buffer = new byte[16384];
                int read;
                while ((read = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                    await target.FlushAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                if (closeSource)
                    await source.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    public sealed class ProcessLaunchOptions(string commandLine)
    {
        public string CommandLine { get; } = commandLine;
        public string? WorkingDirectory { get; init; }
        public SafeAccessTokenHandle? AccessToken { get; init; }
        public string? UserName { get; init; }
        public string? Password { get; init; }
        public Stream? StandardOutput { get; init; }
        public Stream? StandardError { get; init; }
    }

    /// <summary>
    /// A command line run by <c>/bin/sh -c</c>, its output and error copied into the given streams, which are closed when
    /// the process closes its own. Started "suspended" means prepared but not yet run until <see cref="Resume"/>.
    /// </summary>
    public sealed class RemoteProcess : IDisposable
    {
        private readonly Process _process;
        private readonly ProcessLaunchOptions _options;
        private bool _started;

        private RemoteProcess(ProcessLaunchOptions options, IDictionary<string, string>? environment)
        {
            _options = options;
            var info = new ProcessStartInfo("/bin/sh")
            {
                WorkingDirectory = options.WorkingDirectory ?? "",
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = options.StandardOutput != null,
                RedirectStandardError = options.StandardError != null,
            };
            info.ArgumentList.Add("-c");
            info.ArgumentList.Add(options.CommandLine);
            if (environment != null)
                foreach (var (key, value) in environment)
                    info.Environment[key] = value;
            _process = new Process { StartInfo = info };
        }

        public static RemoteProcess Start(ProcessLaunchOptions options, bool suspended, IDictionary<string, string>? environment)
        {
            var process = new RemoteProcess(options, environment);
            if (!suspended)
                process.Resume();
            return process;
        }

        public void Resume()
        {
            if (_started)
                return;
            try
            {
                _process.Start();
                _started = true;
            }
            catch
            {
                _options.StandardOutput?.Dispose();
                _options.StandardError?.Dispose();
                throw;
            }
            _process.StandardInput.Close();
            if (_options.StandardOutput is { } output)
                Pump(_process.StandardOutput.BaseStream, output);
            if (_options.StandardError is { } error)
                Pump(_process.StandardError.BaseStream, error);
        }

        private static void Pump(Stream from, Stream to) =>
            _ = PipeHelper.CopyToStreamAsync(from, to, false).ContinueWith(_ => to.Dispose(), TaskScheduler.Default);

        public uint? ExitCode
        {
            get
            {
                if (!_started)
                    return null;
                _process.WaitForExit();
                return unchecked((uint)_process.ExitCode);
            }
        }

        public void Kill()
        {
            if (_started && !_process.HasExited)
                _process.Kill(true);
        }

        public void Dispose() => _process.Dispose();
    }
}
