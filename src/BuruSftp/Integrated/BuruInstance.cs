using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Subjects;

namespace Rebex.BuruSftp
{
    public sealed class BuruParameters
    {
        public string? Host { get; set; }
        public short Port { get; set; }
        public short Backlog { get; set; }
        public UserIdentity? Identity { get; set; }
        public string? BuruClientPath { get; set; }
        public string? BuruHostPath { get; set; }
    }

    /// <summary>
    /// A server instance running as a child process. A program given by path is started as
    /// "PATH host port backlog"; without a path the child is this program's own "run".
    /// </summary>
    public class BuruInstance : IDisposable
    {
        private readonly Process _process;
        private readonly AsyncSubject<int> _exited = new();

        protected BuruInstance(BuruParameters parameters, string? path)
        {
            var address = Resolve(parameters.Host);
            Endpoint = new IPEndPoint(address, (ushort)parameters.Port);
            var start = path is null ? OwnRun() : new ProcessStartInfo(path)
            {
                ArgumentList = { address.ToString(), Endpoint.Port.ToString(), parameters.Backlog.ToString() }
            };
            var user = parameters.Identity?.Username;
            if (user != null)
            {
                start.Environment["USER"] = start.Environment["LOGNAME"] = user;
                if (OperatingSystem.IsWindows())
                {
                    start.UserName = user;
                    start.PasswordInClearText = parameters.Identity!.Password;
                }
            }
            _process = new Process { StartInfo = start, EnableRaisingEvents = true };
            _process.Exited += (_, _) =>
            {
                _exited.OnNext(_process.ExitCode);
                _exited.OnCompleted();
            };
            _process.Start();
        }

        public IPEndPoint Endpoint { get; }

        /// <summary>
        /// The child's exit code, once it exits (also to subscribers that come later).
        /// </summary>
        public IObservable<int> Exited => _exited;

        public PipeStream? Pipe => null;

        private static ProcessStartInfo OwnRun()
        {
            var exe = AppDataPath.ExecutablePath("burusftp");
            var start = File.Exists(exe) ? new ProcessStartInfo(exe) : new ProcessStartInfo("dotnet") { ArgumentList = { typeof(BuruInstance).Assembly.Location } };
            start.ArgumentList.Add("run");
            return start;
        }

        private static IPAddress Resolve(string? host)
        {
            if (host is null)
                return IPAddress.Loopback;
            if (IPAddress.TryParse(host, out var address))
                return address;
            var addresses = Dns.GetHostAddresses(host);
            return addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.First();
        }

        public void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill(true);
            _process.Dispose();
        }

        internal static BuruInstance Start(BuruParameters parameters, string? path) => new(parameters, path);
    }

    /// <summary>
    /// Without a host the instance serves on this machine's loopback.
    /// </summary>
    public static class LocalBuruLauncher
    {
        public static BuruInstance Launch(BuruParameters parameters) => BuruInstance.Start(parameters, parameters.BuruClientPath);
    }

    public static class HostedBuruLauncher
    {
        public static BuruInstance Launch(BuruParameters parameters) => BuruInstance.Start(parameters, parameters.BuruHostPath ?? parameters.BuruClientPath);
    }

    /// <summary>
    /// An instance running for a user: the user's name is passed to the child (a Windows logon only where there is one).
    /// </summary>
    public sealed class ImpersonatedBuruInstance : BuruInstance
    {
        private ImpersonatedBuruInstance(BuruParameters parameters)
            : base(parameters, parameters.BuruHostPath ?? parameters.BuruClientPath)
        {
            Identity = parameters.Identity!;
        }

        public UserIdentity Identity { get; }

        public static Task<BuruInstance> StartAsync(BuruParameters parameters)
            => Task.Run(() => (BuruInstance)new ImpersonatedBuruInstance(parameters));
    }
}
