// Stands in for DasMulli.Win32.ServiceUtils.Win32ServiceHost: runs a service until the process is told to stop
// (SIGTERM, SIGINT/Ctrl+C) or the service stops itself, and reports its state to the service manager stand-in.
using System.Runtime.InteropServices;

namespace DasMulli.Win32.ServiceUtils;

public sealed class Win32ServiceHost
{
    private readonly IWin32Service _service;

    public Win32ServiceHost(IWin32Service service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public int Run()
    {
        using var stop = new ManualResetEventSlim(false);
        void OnSignal(PosixSignalContext ctx)
        {
            ctx.Cancel = true;
            stop.Set();
        }
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, OnSignal);
        using var intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, OnSignal);

        _service.Start(Array.Empty<string>(), () => stop.Set());
        Win32ServiceManager.ReportRunning(_service.ServiceName, true);
        try
        {
            stop.Wait();
            _service.Stop();
        }
        finally
        {
            Win32ServiceManager.ReportRunning(_service.ServiceName, false);
        }
        return 0;
    }
}
