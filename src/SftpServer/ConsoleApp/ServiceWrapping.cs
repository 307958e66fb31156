/*
 * Starts and hosts the server. ConnectApplication loads the runtime contents, starts each one and
 * publishes them in the shared runtime state. It returns a handle whose disposal stops them and
 * clears that state. Run calls a given start function either under the Windows service host or in
 * the foreground until Ctrl+C. Program calls ValidateLicense before Run, so an invalid license
 * ends the process.
 */
namespace Rebex.SftpServer.ConsoleApp;

using Castle.MicroKernel;
using DasMulli.Win32.ServiceUtils;
using Serilog;

public static class ServiceWrapping
{
    public static async Task<IDisposable> ConnectApplication(IKernel kernel)
    {
        PluginRegistration.RegisterPlugins();

        // An empty user database only causes a warning; the server still starts.
        if (kernel.Resolve<IUserDatabase>().GetUserCount() == 0) Output.Terminal.Warning("No user set up in user database.");

        var contentLoader = kernel.Resolve<RuntimeContentLoader>();
        var runtimeContents = await contentLoader.LoadAsync().ConfigureAwait(false);
        try
        {
            // Each loaded content is cast to IRuntimeComponent, so every item the loader returns
            // must implement it.
            foreach (var content in runtimeContents) ((IRuntimeComponent)content).Start();
        }
        catch
        {
            // A failed start disposes every component, so those started before it stop again.
            foreach (var content in runtimeContents) ((IRuntimeComponent)content).Dispose();
            throw;
        }

        var stateHolder = kernel.Resolve<StateHolder<RuntimeState>>();
        // The state is cloned and replaced rather than changed in place, so a snapshot already
        // resolved as RuntimeState keeps its old Contents.
        stateHolder.Update(state =>
        {
            var updated = state.Clone();
            updated.Contents = runtimeContents;
            return updated;
        });

        Output.Status.Information("Server started.");

        return Nito.Disposables.Disposable.Create(() =>
        {
            foreach (var content in runtimeContents) ((IRuntimeComponent)content).Dispose();
            stateHolder.Update(static state =>
            {
                var updated = state.Clone();
                updated.Contents = Array.Empty<IRuntimeContent>();
                return updated;
            });
        });
    }

    public static void ValidateLicense(IKernel kernel)
    {
        // prepare and validate license status
        var licenseProvider = kernel.ResolveRequired<ILicenseProvider>();
        if (licenseProvider is not LicenseProvider) throw new InvalidOperationException("License provider is invalid.");

        licenseProvider.InvalidLicense += static (_, args) =>
        {
            Log.Fatal("{Error}", args.LicenseError);
            // The handler exits the whole process with the license exit code whenever the provider
            // raises the event, including during the ValidateLicense call below.
            Environment.Exit((int)ExitCode.InvalidLicense);
        };

        licenseProvider.ValidateLicense();
    }

    public static void Run(bool runAsService, Func<IDisposable> startServer)
    {
        if (runAsService)
        {
            var service = new Rebex.BuruSftp.BuruService(startServer);
            var host = new Win32ServiceHost(service);
            host.Run();
        }
        else
        {
            var server = startServer();
            WaitForCtrlC();
            server.Dispose();
        }
    }

    private static void WaitForCtrlC()
    {
        System.Console.WriteLine("Press Ctrl+C to exit...");
        var exitEvent = new ManualResetEvent(false);
        Console.CancelKeyPress += (_, args) =>
        {
            // Cancelling keeps the process alive so that WaitOne returns and Run can dispose the
            // server.
            args.Cancel = true;
            exitEvent.Set();
        };

        exitEvent.WaitOne();
    }
}
