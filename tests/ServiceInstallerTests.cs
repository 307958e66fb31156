using System.Diagnostics;
using System.Runtime.InteropServices;
using DasMulli.Win32.ServiceUtils;
using Rebex.BuruSftp.BuruPostInstaller;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.ConsoleApp;
using Rebex.SftpServer.ConsoleApp.Cli;
using Rebex.SftpServer.ConsoleApp.Installer;
using Rebex.SftpServer.Users;
using ojxzz;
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
        var registration = Win32ServiceManager.Find(nvrct.qjvtn)!;
        Assert.EndsWith("burusftp' run --service", registration.CommandLine);
        Assert.Equal("root", registration.Account);
        Assert.True(service.Exists());

        using var server = Running(nvrct.qjvtn);
        handler.HandleVerb(new SvcStopCliOptions());
        Assert.True(server.WaitForExit(5000));
        Assert.False(Win32ServiceManager.IsRunning(nvrct.qjvtn));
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
        Assert.Contains("This product is unlicensed", File.ReadAllText(Win32ServiceManager.LogFile(nvrct.qjvtn)));
        Assert.Contains("did not start", Assert.ThrowsAny<Exception>(() => handler.HandleVerb(new SvcRestartCliOptions())).Message);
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
        Assert.False(Win32ServiceManager.Exists(nvrct.qjvtn));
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
