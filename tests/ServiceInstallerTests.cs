using System.Diagnostics;
using System.Runtime.InteropServices;
using DasMulli.Win32.ServiceUtils;
using Rebex.BuruSftp.BuruPostInstaller;
using Rebex.SftpServer.Cli;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.ConsoleApp;
using Rebex.SftpServer.ConsoleApp.Cli;
using Rebex.SftpServer.ConsoleApp.Installer;
using Rebex.SftpServer.Users;
using Spectre.Console;
using Spectre.Console.Testing;
using Xunit;

namespace tests;

public sealed class ServiceInstallerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("buru-svc-").FullName;

    public ServiceInstallerTests()
    {
        AppDataPath.Root = _dir;
        Environment.SetEnvironmentVariable("DASMULLI_SERVICES_FILE", Path.Combine(_dir, "scm", "services.json"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DASMULLI_SERVICES_FILE", null);
        AppDataPath.Root = null;
        Directory.Delete(_dir, true);
    }

    private static ConsoleAppVerbHandler Handler(out Castle.MicroKernel.IKernel kernel)
    {
        kernel = RegistrationExtensions.Create(new AppBootstrap()).Kernel;
        return new ConsoleAppVerbHandler(kernel);
    }

    /// <summary>Runs a verb whose prompts (Spectre's console) take the answers in turn, the setup's key question its default; returns what it printed.</summary>
    private static string Answering(ConsoleAppVerbHandler handler, VerbOptionsBase verb, params string[] answers)
    {
        var (console, input) = (new TestConsole().Interactive(), Console.In);
        foreach (var answer in answers) console.Input.PushTextWithEnter(answer);
        AnsiConsole.Console = console;
        Console.SetIn(new StringReader(""));
        try
        {
            var (stdout, stderr) = CliTests.Capture(() => handler.HandleVerb(verb));
            return stdout + stderr;
        }
        finally
        {
            Console.SetIn(input);
            Rebex.SftpServer.Util.Console.Output.Reset();
        }
    }

    /// <summary>Has the service manager stand-in report the service running, a sleeping process standing for it (unlicensed, `run` never stays up).</summary>
    private static Process Running(string name)
    {
        var sleep = Process.Start("sleep", "60")!;
        var service = Win32ServiceManager.Find(name) ?? new ServiceDefinition { Name = name };
        Win32ServiceManager.DeleteService(name);
        (service.Pid, service.Running) = (sleep.Id, true);
        Win32ServiceManager.CreateOrUpdateService(service);
        return sleep;
    }

    [DllImport("libc")]
    private static extern int kill(int pid, int sig);

    [Fact]
    public void RunAsServiceDisposesServerOnSigterm()
    {
        using var started = new ManualResetEventSlim();
        var disposed = false;
        var host = new Thread(() => ServiceWrapping.Run(true, () =>
        {
            started.Set();
            return Nito.Disposables.Disposable.Create(() => disposed = true);
        }));
        host.Start();
        Assert.True(started.Wait(5000));
        Assert.False(disposed);
        kill(Environment.ProcessId, 15);
        Assert.True(host.Join(5000));
        Assert.True(disposed);
    }

    [Fact]
    public void SvcInstallExistsUninstallCycle()
    {
        var handler = Handler(out var kernel);
        var service = kernel.Resolve<ServiceControlHandler>("RebexBuruSftp");
        Assert.False(service.Exists());
        Assert.Throws<ArgumentException>(() => handler.HandleVerb(new SvcInstallCliOptions { ServiceUser = "no-such-user-e11" }));
        Assert.False(service.Exists());

        handler.HandleVerb(new SvcInstallCliOptions());
        handler.HandleVerb(new SvcInstallCliOptions { ServiceUser = "root" });
        var registration = Win32ServiceManager.Find(ServiceNames.Sftp)!;
        Assert.EndsWith("burusftp' run --service", registration.CommandLine);
        Assert.Equal("root", registration.Account);
        Assert.True(service.Exists());

        using var server = Running(ServiceNames.Sftp);
        handler.HandleVerb(new SvcStopCliOptions());
        Assert.True(server.WaitForExit(5000));
        Assert.False(Win32ServiceManager.IsRunning(ServiceNames.Sftp));
        handler.HandleVerb(new SvcUninstallCliOptions());
        Assert.False(service.Exists());
        Assert.Throws<InvalidOperationException>(() => handler.HandleVerb(new SvcUninstallCliOptions()));
        Assert.Throws<InvalidOperationException>(() => handler.HandleVerb(new SvcStartCliOptions()));
    }

    [Fact]
    public void SvcStartAndRestartReportThatTheUnlicensedServerDidNotStart()
    {
        var handler = Handler(out _);
        handler.HandleVerb(new SvcInstallCliOptions());
        Assert.Contains("did not start", Assert.ThrowsAny<Exception>(() => handler.HandleVerb(new SvcStartCliOptions())).Message);
        Assert.Contains("This product is unlicensed", File.ReadAllText(Win32ServiceManager.LogFile(ServiceNames.Sftp)));
        Assert.Contains("did not start", Assert.ThrowsAny<Exception>(() => handler.HandleVerb(new SvcRestartCliOptions())).Message);
    }

    [Fact]
    public void InteractiveInstallRegistersServicesAndAddsTheUserOnlyOnce()
    {
        var handler = Handler(out var kernel);
        // services: install, account, automatic start, no start now (twice); user: add, name, root, web admin, password
        Answering(handler, new InstallCliOptions(), "", "", "", "n", "", "", "", "n", "", "alice", _dir, "y", "secret1");
        Assert.Equal("Automatic", Win32ServiceManager.Find(ServiceNames.Sftp)!.StartMode);
        Assert.True(Win32ServiceManager.Exists(ServiceNames.WebAdmin));
        Assert.True(kernel.Resolve<IUserManager>().TryGetUserData("alice", out var alice));
        Assert.True(alice.Password!.Verify("secret1"));
        Assert.Equal((_dir, "webadmin"), (alice.PathMappings.Single().PhysicalPath, alice.Roles.Single()));

        Assert.Contains("User alice already exists", Answering(handler, new InstallCliOptions(), "n", "n", "", "alice"));
    }

    [Fact]
    public void SilentInstallOnAFreshFolderWritesTheSshPortAndRegistersBothServices()
    {
        var handler = Handler(out _);
        // Unlicensed, `run` never stays up, and a failed start ends the installing process: the server's service runs already.
        using var server = Running(ServiceNames.Sftp);
        handler.HandleVerb(new InstallCliOptions { Silent = true, SshPort = 2300 });
        server.Kill();
        Assert.Contains("- endpoint: 0.0.0.0:2300\n    sftp: true", File.ReadAllText(Const.ServerConfigPath));
        Assert.EndsWith("burusftp' run --service", Win32ServiceManager.Find(ServiceNames.Sftp)!.CommandLine);
        Assert.EndsWith("burusftpwa' run --service", Win32ServiceManager.Find(ServiceNames.WebAdmin)!.CommandLine);
    }

    [Fact]
    public void UninstallBacksUpUsersAndConfigurationAndRemovesServicesOnlyWhenConfirmed()
    {
        var handler = Handler(out _);
        PostInstallSteps.InitializeConfiguration();
        handler.HandleVerb(new UserAddCliOptions { Username = "alice", Password = "pw" });
        PostInstallSteps.InstallSftpService(new SvcInstallCliOptions());
        PostInstallSteps.InstallWebAdminService(new SvcInstallCliOptions());

        Answering(handler, new UninstallCliOptions(), "n", "n");
        Assert.True(Win32ServiceManager.Exists(ServiceNames.Sftp) && Win32ServiceManager.Exists(ServiceNames.WebAdmin));
        Answering(handler, new UninstallCliOptions(), "", "");
        Assert.False(Win32ServiceManager.Exists(ServiceNames.Sftp) || Win32ServiceManager.Exists(ServiceNames.WebAdmin));
        var backup = Directory.GetDirectories(Path.Combine(_dir, "backup")).Max()!;
        Assert.True(File.Exists(Path.Combine(backup, "data", "users.ldb")) && File.Exists(Path.Combine(backup, "config", "config.yaml")));
    }

    [Fact]
    public void SilentUpgradeRewritesOnlyTheSshPort()
    {
        var handler = Handler(out _);
        PostInstallSteps.InitializeConfiguration();
        PostInstallSteps.ConfigureEndpoints(new SSHEndpointConfiguration { Port = 2222, UseDefault = false }, new WAEndpointConfiguration { Port = 8881, UseDefault = false });
        Assert.Contains("- endpoint: 0.0.0.0:2222\n    sftp: true", File.ReadAllText(Const.ServerConfigPath));
        Assert.Contains("- localhost:8881", File.ReadAllText(Const.WebConfigPath));

        handler.HandleVerb(new InstallCliOptions { Silent = true, Upgrade = true, SshPort = 2300 });
        var config = File.ReadAllText(Const.ServerConfigPath);
        Assert.Contains("- endpoint: 0.0.0.0:2300\n    sftp: true", config);
        Assert.DoesNotContain("2222", config);
        Assert.Contains("ipFiltering:", config);
        Assert.False(Win32ServiceManager.Exists(ServiceNames.Sftp));
    }

    [Fact]
    public void CreateUserThroughContainerAndModelChecks()
    {
        Handler(out var kernel);
        ModelBase.ErrorHandler = new InteractiveErrorHandler(false);
        var user = new UserSetupConfiguration { Username = "alice", Password = "secret1", RepeatPassword = "other", RootDirectory = _dir };
        Assert.False(user.Validate());
        user.RepeatPassword = "secret1";
        Assert.True(user.Validate());
        user.RootDirectory = Path.Combine(_dir, "missing");
        Assert.False(user.Validate());
        user.RootDirectory = _dir;

        PostInstallSteps.CreateUser(kernel, user);
        Assert.True(kernel.Resolve<IUserManager>().TryGetUserData("alice", out var data));
        Assert.Equal(new[] { "webadmin" }, data.Roles);
        Assert.Single(data.PathMappings);

        Assert.False(new ServiceConfiguration { UseCustomAccount = true, Username = "no-such-user-e11" }.Validate());
        Assert.True(new ServiceConfiguration { UseCustomAccount = true, Username = "root" }.Validate());
    }
}
