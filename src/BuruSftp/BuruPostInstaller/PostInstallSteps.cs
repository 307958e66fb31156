/*
 * Carries out the separate steps of post-installation setup as static methods that a caller
 * invokes in turn. These steps optionally issue a license file from a key, remove files listed as
 * obsolete and prune empty folders, and create data folders and configuration. They also write
 * listener settings from templates, register and start the two services, add firewall rules and
 * create a first user. The methods keep no state of their own and pass results through files under
 * AppDataPath and through objects resolved from the container.
 */
using System;
using System.IO;
using System.Linq;
using Castle.MicroKernel;
using Rebex.SftpServer.Cli;
using Rebex.SftpServer.ConsoleApp.Cli;
using Serilog;

namespace Rebex.BuruSftp.BuruPostInstaller;

public static class PostInstallSteps
{
    /// <summary>
    /// Returns the license load result read from the object the container resolves. When offline,
    /// the file at jcrxp.igqts is deleted and then issued again from the raw key through
    /// IssueLicenseCommand before that result is read. When not offline, key is not used.
    /// </summary>
    public static dapvl? LoadLicense(bool offline, string key, IKernel container)
    {
        if (offline)  
        { 
            // Clears any file already at the output path before the command writes a new one
            // there.
            File.Delete(jcrxp.igqts);  
            Rebex.SftpServer.ConsoleApp.Cli.IssueTrialCliOptions args = new Rebex.SftpServer.ConsoleApp.Cli.IssueTrialCliOptions()  
            {  
                RawKey = key,  
                Output = jcrxp.igqts  
            };  
            Rebex.SftpServer.ConsoleApp.IssueLicenseCommand.Execute(args);  
        }

        var con = container.Resolve<cihnr>();  
        return con.LicenseLoadResult.xjhki;  
    }

    public static void RemoveObsoleteFiles()
    {
        // Each entry is a path relative to the installation directory whose last segment may
        // contain wildcards. Entries without a folder part refer to the installation directory
        // itself.
        var filesToDelete = new[]
        {
            "buru.exe",
            "buru.dll",
            "buru.dll.config",
            "buru.deps.json",
            "buru.runtimeconfig.json",
            "buruwa.exe",
            "buruwa.dll",
            "buruwa.dll.config",
            "buruwa.deps.json",
            "buruwa.runtimeconfig.json",

            "ipaddressrange.dll",

            // client app
            "clientapp/build/assets/*.*",
            "clientapp/build/*.*",

            "runtimes/browser/lib/net6.0/*.*",
            "runtimes/win/lib/net6.0/*.*",

            "api-ms-*.dll",
            "dbgshim.dll",
            // The JmesPath.Net files are in use again (user queries), so they are not listed.
            "mscordaccore_*.dll",
            "serilog.sinks.coloredconsole.dll",
            "serilog.sinks.rollingfile.dll",
            "springcomp.gplex.runtime.dll",
            "springcomp.gppg.runtime.dll",
            "microsoft.windows.sdk.net.dll",
            "winrt.runtime.dll",

            "clientapp/0*.*.js",
            "clientapp/1*.*.js",
            "clientapp/2*.*.js",
            "clientapp/3*.*.js",
            "clientapp/4*.*.js",
            "clientapp/5*.*.js",
            "clientapp/6*.*.js",
            "clientapp/7*.*.js",
            "clientapp/8*.*.js",
            "clientapp/9*.*.js",
            "clientapp/0*.*.js.LICENSE.txt",
            "clientapp/1*.*.js.LICENSE.txt",
            "clientapp/2*.*.js.LICENSE.txt",
            "clientapp/3*.*.js.LICENSE.txt",
            "clientapp/4*.*.js.LICENSE.txt",
            "clientapp/5*.*.js.LICENSE.txt",
            "clientapp/6*.*.js.LICENSE.txt",
            "clientapp/7*.*.js.LICENSE.txt",
            "clientapp/8*.*.js.LICENSE.txt",
            "clientapp/9*.*.js.LICENSE.txt",
            "clientapp/monaco.*.js.LICENSE.txt",
        };

        foreach (var file in filesToDelete)
        {
            var fileName = Path.GetFileName(file);
            var dir = Path.Combine(AppDataPath.InstallationDirectory, Path.GetDirectoryName(file) ?? "");
            // Matching ignores case, looks only in the one folder and skips entries that cannot be
            // accessed instead of throwing.
            EnumerationOptions opts = new EnumerationOptions()
            {
                MatchCasing = MatchCasing.CaseInsensitive,
                RecurseSubdirectories = false,
                ReturnSpecialDirectories = false,
                IgnoreInaccessible = true
            };

            // Folders that do not exist are skipped, so entries for files that were never
            // installed have no effect.
            if (Directory.Exists(dir))
            {
                var filesToRemove = Directory.GetFiles(dir, fileName, opts);
                foreach (var f in filesToRemove)
                {
                    // A failed delete is logged and the loop continues, so one locked file does
                    // not stop the rest from being removed.
                    try
                    {
                        File.Delete(f);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Unable to delete file {File:l}", f);
                    }
                }
            }
        }

        // cleanup
        Cleanup(AppDataPath.InstallationDirectory);
    }
    /// <summary>
    /// Deletes empty folders bottom-up. Subfolders are handled first, so a parent that held only
    /// empty folders is already empty when it is checked. The starting path is included, so an
    /// empty installation directory is removed too.
    /// </summary>
    private static void Cleanup(string path)
    {
        if (Directory.Exists(path))
        {
            foreach (var subdir in Directory.EnumerateDirectories(path))
            {
                Cleanup(subdir);
            }

            // Directory.Delete runs without recursion and is reached only when no files or
            // subfolders are left.
            if (!Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path);
            }
        }
    }

    public static void InitializeConfiguration()  
    {  
        // The data folders are created before the program's initialization runs with false.
        AppDataPath.CreateFolders();
        Rebex.Sftp.Program.Initialize(false);  
    } 

    public static void ConfigureEndpoints(
        SSHEndpointConfiguration sshEndpointConfiguration,
        WAEndpointConfiguration waEndpointConfiguration)  
    {  
        // The SSH listener configuration is always rewritten from the sample template first.
        // Custom endpoints are then written over it, so the default case keeps the template
        // values.
        ListenerConfigUpdater.WriteFromTemplate(AppDataPath.ConfigPath, AppDataPath.SampleDataPath);  
        if (!sshEndpointConfiguration.UseDefault)  
        {  
            ListenerConfigUpdater.UpdateConfiguration(AppDataPath.ConfigPath, sshEndpointConfiguration.GetEndpoints());  
        }  
        // The web administration configuration is not written from the template here;
        // CreateWebAdminConfiguration does that.
        if (!waEndpointConfiguration.UseDefault)  
        {  
            ListenerConfigUpdater.UpdateWebConfiguration(AppDataPath.WebConfigPath, waEndpointConfiguration.GetEndpoints());  
        }  
    }  
  
    public static void CreateWebAdminConfiguration()  
    {  
        ListenerConfigUpdater.WriteFromTemplate(AppDataPath.WebConfigPath, AppDataPath.SampleDataPath);  
    }

    public static void InstallSftpService(
        SvcInstallCliOptionsBase sshSvcInstallCliOptionsBase)
    {
        // The handler is built from the service name, the name "BuruSftpServer" and the Run
        // arguments. StartSftpService builds an identical one, so these values must match between
        // install and start.
        ServiceControlHandler serviceInstaller = new ServiceControlHandler(ServiceNames.Sftp, "BuruSftpServer",
            ServiceArguments.Run);
        serviceInstaller.Install(sshSvcInstallCliOptionsBase);
    }  
  
    public static void InstallWebAdminService(
        SvcInstallCliOptionsBase waSvcInstallCliOptionsBase)
    {
        // Built with the same values as in StartWebAdminService, so both refer to the same
        // service.
        ServiceControlHandler waServiceInstaller = new ServiceControlHandler(ServiceNames.WebAdmin, "BuruWebAdministration",
            ServiceArguments.Run);
        waServiceInstaller.Install(waSvcInstallCliOptionsBase);
    }

    public static void CreateUser(
        IKernel container, UserSetupConfiguration userEditModel)
    {  
        IUserManager userManager = container.Resolve<IUserManager>(); 
        // ToUser also sets the password through the same user manager, so the record is complete
        // before AddUser stores it.
        UserData user = userEditModel.ToUser(userManager);  
        // Admin access replaces the roles with the single "webadmin" role. Otherwise Roles keeps
        // whatever value UserData gives it, since ToUser does not set it.
        if(userEditModel.AdminAccess)  
            user.Roles = new[] { "webadmin" };  
        userManager.AddUser(user);  
    }

    public static void CreateFirewallRules(
        bool createSvc,
        bool createWaSvc,
        SSHEndpointConfiguration sshEndpointConfiguration,
        WAEndpointConfiguration waCfg)
    {  
        // Adds one inbound rule for each service being created, tied to that service's executable
        // and its configured IP endpoints.
        if (createSvc)  
        {  
            FirewallRules.AddInboundRule("Example Buru SFTP Server", AppDataPath.SftpExecutablePath, sshEndpointConfiguration.IPEndPoints);  
        }  
        if (createWaSvc)  
        {  
            FirewallRules.AddInboundRule("Example Buru SFTP Server Web administration", AppDataPath.WebAdminExecutablePath, waCfg.IPEndPoints);  
        }
    }

    public static void StartSftpService(
        ServiceConfiguration svcConfig)
    {
        ServiceControlHandler serviceInstaller = new ServiceControlHandler(ServiceNames.Sftp, "BuruSftpServer",
            ServiceArguments.Run);
        serviceInstaller.Start();
        // Started is set only after Start returns, so an exception from Start leaves the flag
        // false.
        svcConfig.Started = true;
    }

    public static void StartWebAdminService(
        WAServiceConfiguration svcConfig)
    {
        ServiceControlHandler waServiceInstaller = new ServiceControlHandler(ServiceNames.WebAdmin, "BuruWebAdministration",
            ServiceArguments.Run);
        // The web administration is a separate program: without it, its service stays registered but stopped.
        if (!File.Exists(AppDataPath.WebAdminExecutablePath)) { Log.Warning("Web administration program {Path:l} not found; its service was not started.", AppDataPath.WebAdminExecutablePath); return; }
        waServiceInstaller.Start();
        // The flag stays false when the program file is missing, because the method returns before
        // reaching this line.
        svcConfig.Started = true;
    }
}
