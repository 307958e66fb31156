using DasMulli.Win32.ServiceUtils;
using Rebex.BuruSftp.BuruPostInstaller;
using Rebex.SftpServer.Cli;
using Spectre.Console;

namespace Rebex.SftpServer.ConsoleApp.Installer;

/// <summary>
/// Controls one Windows service of this product (the server or the web administration) through the service manager.
/// </summary>
public class ServiceControlHandler
{
    public sealed record ServiceOptions(string ServiceName, string DisplayName, string CommandLine);

    internal static TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(30);

    public ServiceOptions Options { get; }

    public ServiceControlHandler(string serviceName, string displayName, string arguments)
    {
        var program = serviceName == ServiceNames.WebAdmin ? AppDataPath.WebAdminExecutablePath : AppDataPath.SftpExecutablePath;
        Options = new ServiceOptions(serviceName, displayName, "'" + program.Replace("'", @"'\''") + "' " + arguments);
    }

    public bool Exists() => Win32ServiceManager.Exists(Options.ServiceName);

    /// <summary>Registers the service; an existing registration is updated.</summary>
    public void Install(SvcInstallCliOptionsBase options)
    {
        var account = new ServiceAccount(options.ServiceUser ?? "");
        new ServiceAccountValidator(null).Validate(account);
        var exists = Exists();
        Win32ServiceManager.CreateOrUpdateService(new ServiceDefinition
        {
            Name = Options.ServiceName,
            DisplayName = Options.DisplayName,
            CommandLine = Options.CommandLine,
            Account = account.IsBuiltIn ? "LocalSystem" : account.UserName,
            StartMode = options.StartMode.ToString()
        });
        Print(exists ? "already exists, its registration was updated" : "installed");
    }

    /// <summary>Throws when the service does not reach running (System.ServiceProcess.TimeoutException cannot be made off Windows).</summary>
    public void Start()
    {
        RequireRegistered();
        if (Win32ServiceManager.IsRunning(Options.ServiceName))
        {
            Print("is already running");
            return;
        }
        if (!Win32ServiceManager.StartService(Options.ServiceName, Timeout))
            throw DomainException.WithHint(new InvalidOperationException($"Service {Options.ServiceName} did not start."), FailureHint("burusftp run", Options.ServiceName));
        Print("started");
    }

    public void Stop()
    {
        RequireRegistered();
        if (!Win32ServiceManager.IsRunning(Options.ServiceName))
        {
            Print("is not running");
            return;
        }
        Win32ServiceManager.StopService(Options.ServiceName, Timeout);
        Print("stopped");
    }

    public void Restart()
    {
        Stop();
        Start();
    }

    public void Uninstall()
    {
        RequireRegistered();
        Win32ServiceManager.StopService(Options.ServiceName, Timeout);
        Win32ServiceManager.DeleteService(Options.ServiceName);
        Print("uninstalled");
    }

    public static void InstallationFailed(string command) => AnsiConsole.WriteLine("The service did not start. " + FailureHint(command));

    private static string FailureHint(string command, string service = ServiceNames.Sftp) => $"Run '{command}' to see why, or see {Win32ServiceManager.LogFile(service)}.";

    private void RequireRegistered()
    {
        if (!Exists()) throw new InvalidOperationException($"Service {Options.ServiceName} is not registered.");
    }

    private void Print(string what) => AnsiConsole.MarkupLine($"Service [white]{Options.ServiceName.EscapeMarkup()}[/] {what}.");
}

public static class ServiceStarter
{
    public sealed record Result(bool Success);

    public static Task<Result> StartAsync(string serviceName) =>
        Task.Run(() => new Result(Win32ServiceManager.StartService(serviceName, ServiceControlHandler.Timeout)));
}
