/*
 * Dispatches parsed command-line verbs to their handlers. HandleVerb matches on the runtime
 * options type and then either calls a static command, resolves a handler from the IKernel
 * container, or runs one of the private install and key-generation routines. Only the run verb
 * returns a live IDisposable; every other handled verb finishes before returning null, and an
 * unmatched type throws NotSupportedException. Interactive install hands off to
 * InteractiveInstaller, which calls back into HandleVerb to create a user. Silent install drives
 * PostInstallSteps in a fixed order: configuration first, then service registration, then service
 * start.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Castle.MicroKernel;
using Rebex.BuruSftp.BuruPostInstaller;
using Rebex.BuruSftp.Shared;
using Rebex.SftpServer.Cli;
using Rebex.SftpServer.ConsoleApp;
using Rebex.SftpServer.ConsoleApp.Cli;
using Rebex.SftpServer.ConsoleApp.Setup;
using Rebex.SftpServer.Services;
using Rebex.SftpServer.Util;
using Rebex.SftpServer.Util.Console;
using Rebex.SftpServer.ConsoleApp.Options;
using Rebex.SftpServer.ConsoleApp.Handlers;
using Rebex.SftpServer.ConsoleApp.Filezilla;

namespace Rebex.SftpServer.ConsoleApp
{
    [Obfuscation(Feature = "applyToPrivate")]
    public class ConsoleAppVerbHandler
    {
        /// <summary>
        /// Verb option types this class exposes. A listed type is handled only if it matches a case
        /// in HandleVerb; a type with no matching case falls through to the NotSupportedException
        /// default.
        /// </summary>
        public static Type[] SupportedVerbTypes { get; } = new Type[]
        {
            typeof(InstallCliOptions),
            typeof(UninstallCliOptions),
            typeof(InitCliOptions),
            typeof(RunCliOptions),
            typeof(UserAddCliOptions),
            typeof(UserDeleteCliOptions),
            typeof(UserListCliOptions),
            typeof(UserInspectPrintSchemaCliOptions),
            typeof(UserInspectCliOptions),
            typeof(UserUnlockCliOptions),
            typeof(UserUpdateCliOptions),
            typeof(UserKeyAddCliOptions),
            typeof(UserKeyDeleteCliOptions),
            typeof(PathDeleteCliOptions),
            typeof(PathListCliOptions),
            typeof(PathCliOptions),
            typeof(CertGenCliOptions),
            typeof(GenerateAllKeysCliOptions),
            typeof(GenerateSingleKeyCliOptions),
            typeof(SvcInstallCliOptions),
            typeof(SvcRestartCliOptions),
            typeof(SvcStartCliOptions),
            typeof(SvcStopCliOptions),
            typeof(SvcUninstallCliOptions),
            typeof(LicenseCheckCliOptions),
            typeof(ShowLicenseCliOptions),
            typeof(ShowVersionCliOptions),
            typeof(IssueFreeCliOptions),
            typeof(IssueProCliOptions),
            typeof(IssueTrialCliOptions),
            typeof(FilezillaUserImportCliOptions),
            typeof(HelpCliOptions),
            typeof(WindowsHelpCliOptions),
        };

        /// <summary>
        /// Container that each verb case resolves its handler from on demand; no resolved handler
        /// is cached between calls.
        /// </summary>
        private readonly IKernel _sp;

        /// <summary>
        /// A null container is rejected here, so later Resolve calls cannot fail with a null
        /// reference.
        /// </summary>
        public ConsoleAppVerbHandler(IKernel sp)
        {
            _sp = sp ?? throw new ArgumentNullException(nameof(sp));
        }

        /// <summary>
        /// The first matching case wins. Exceptions from handlers reach the caller, except during
        /// silent install, which ends the process itself.
        /// </summary>
        public IDisposable HandleVerb(VerbOptionsBase verb)
        {
            switch (verb)
            {
                case RunCliOptions:
                {
                    // .Result blocks until the asynchronous connection completes and wraps any
                    // failure in an AggregateException.
                    return ServiceWrapping.ConnectApplication(_sp).Result;
                }
                case CertGenCliOptions cert:
                {
                    CertGenCommand.HandleCertGenCliOptions(cert);
                    break;
                }
                case InstallCliOptions install:
                {
                    // Silent mode asks no questions and exits the process on failure. The
                    // interactive path prompts for every choice.
                    if (install.Silent)
                    {
                        HandleSilentInstall(install);
                    }
                    else
                    {
                        HandleInstall(install);
                    }

                    break;
                }
                case UninstallCliOptions:
                {
                    // The exit command is set before the backup runs, just as both install paths
                    // set it first.
                    InstallerState.SetExitCommand("--wait-for-keypress");
                    _sp.Resolve<UninstallHandler>().BackupUserdataRepo();
                    break;
                }
                case InitCliOptions:
                {
                    // Marks setup as not run, the opposite of the interactive install, which
                    // passes true.
                    SetupState.MarkSetupRan(false);
                    break;
                }
                case UserAddCliOptions user:
                {
                    // Without a root directory, the read-only flag and the access string are
                    // checked by Parameters.Forbidden. With a root directory, either may be given
                    // but not both; for example, ReadOnly plus an access string throws
                    // ArgumentException before any user is added.
                    if (string.IsNullOrWhiteSpace(user.RootDirectory))
                    {
                        global::BuruSftp.Parameters.Forbidden<UserAddCliOptions, bool, string>(
                            user,
                            m => m.ReadOnly,
                            m => m.SetFileAccessString);
                    }
                    else
                    {
                        if (user.ReadOnly && user.SetFileAccessString != null)
                        {
                            throw new ArgumentException("Readonly flag and file access rights options are mutually exclusive.");
                        }
                    }

                    _sp.Resolve<UserOptions>().AddUser(user);
                    break;
                }
                case UserDeleteCliOptions delete:
                {
                    _sp.Resolve<UserOptions>().DeleteUser(delete);
                    break;
                }
                case UserListCliOptions usersList:
                {
                    _sp.Resolve<UserOptions>().ListUsers(usersList);
                    break;
                }
                case UserInspectCliOptions userInspect:
                {
                    _sp.Resolve<UserOptions>().InspectUser(userInspect);
                    break;
                }
                case UserInspectPrintSchemaCliOptions:
                {
                    StdOut.Instance.Output(UserInspectCmd.SchemaJson());
                    break;
                }
                case UserKeyAddCliOptions userKeyAdd:
                {
                    _sp.Resolve<UserOptions>().AddUserKey(userKeyAdd);
                    break;
                }
                case UserKeyDeleteCliOptions userKeyDelete:
                {
                    _sp.Resolve<UserOptions>().DeleteUserKey(userKeyDelete);
                    break;
                }
                case UserUnlockCliOptions userUnlock:
                {
                    // Unlock becomes an update that carries only the username and Unlock = true,
                    // so it runs through the same UpdateUser path as a full update.
                    var user = new UserUpdateCliOptions
                    {
                        Username = userUnlock.Username,
                        Unlock = true
                    };
                    _sp.Resolve<UserOptions>().UpdateUser(user);
                    break;
                }
                case UserUpdateCliOptions userUpdate:
                {
                    _sp.Resolve<UserOptions>().UpdateUser(userUpdate);
                    break;
                }
                case PathDeleteCliOptions pathDelete:
                {
                    // Path verbs take the username and virtual path from the options. Adding or
                    // changing a path gets the whole options object.
                    _sp.Resolve<UserVirtualPathsCliHandler>().RemovePath(pathDelete.Username, pathDelete.VirtualPath);
                    break;
                }
                case PathListCliOptions pathList:
                {
                    _sp.Resolve<UserVirtualPathsCliHandler>().ListVirtualPaths(pathList.Username, pathList.Format);
                    break;
                }
                case PathCliOptions pathSet:
                {
                    _sp.Resolve<UserVirtualPathsCliHandler>().AddOrModifyPath(pathSet);
                    break;
                }
                case GenerateSingleKeyCliOptions opts:
                {
                    HandleGenerateSingleKey(opts);
                    break;
                }
                case GenerateAllKeysCliOptions opts:
                {
                    HandleGenerateAllKey(opts);
                    break;
                }
                case SvcInstallCliOptions svcInstall:
                {
                    // Every service verb resolves the ServiceControlHandler registered under the
                    // same component name, so all of them act on the same registered service.
                    _sp.Resolve<ServiceControlHandler>("RebexBuruSftp").Install(svcInstall);
                    break;
                }
                case SvcRestartCliOptions:
                {
                    _sp.Resolve<ServiceControlHandler>("RebexBuruSftp").Restart();
                    break;
                }
                case SvcStartCliOptions:
                {
                    try
                    {
                        _sp.Resolve<ServiceControlHandler>("RebexBuruSftp").Start();
                    }
                    catch (System.ServiceProcess.TimeoutException ex)
                    {
                        ServiceControlHandler.InstallationFailed("burusftp.exe run");
                        ex.PreserveStackTrace();
                        throw;
                    }

                    break;
                }
                case SvcStopCliOptions:
                {
                    _sp.Resolve<ServiceControlHandler>("RebexBuruSftp").Stop();
                    break;
                }
                case SvcUninstallCliOptions:
                {
                    _sp.Resolve<ServiceControlHandler>("RebexBuruSftp").Uninstall();
                    break;
                }
                case ShowLicenseCliOptions licenseInfoOptions:
                {
                    // Showing the license needs the container; the license check needs nothing.
                    licenseInfoOptions.Handle(_sp);
                    break;
                }
                case LicenseCheckCliOptions licenseCheck:
                {
                    licenseCheck.Handle();
                    break;
                }
                case ShowVersionCliOptions:
                {
                    StdOut.Instance.Output(ReleaseInfo.versionString);
                    break;
                }
                case IssueFreeCliOptions issueOptions:
                {
                    // The free, pro and trial cases each pass their own options type to
                    // IssueLicenseCommand.Execute.
                    IssueLicenseCommand.Execute(issueOptions);
                    break;
                }
                case IssueProCliOptions issueOptions:
                {
                    IssueLicenseCommand.Execute(issueOptions);
                    break;
                }
                case IssueTrialCliOptions issueOptions:
                {
                    IssueLicenseCommand.Execute(issueOptions);
                    break;
                }
                case FilezillaUserImportCliOptions importOpts:
                {
                    HandleFilezillaUserImport(importOpts);
                }
                    break;
                default:
                    // Reached by any options type that no case above matched.
                    throw new NotSupportedException();
            }
            return null;
        }

        /// <summary>
        /// Runs first-time console setup, marks setup as run, and then starts the prompts in
        /// InteractiveInstaller, in that order.
        /// </summary>
        private void HandleInstall(InstallCliOptions options)
        {
            // Passes true here, while the silent path passes false to the same error handler.
            ModelBase.ErrorHandler = new InteractiveErrorHandler(true);
            InstallerState.SetExitCommand("--wait-for-keypress");

            Console.WriteLine("Rebex Buru SFTP Server installation");
            Console.WriteLine();

            var consoleCfg = _sp.Resolve<ConsoleCfg>();
            consoleCfg.OnFirstSetup();
            SetupState.MarkSetupRan(true);
            _sp.Resolve<InteractiveInstaller>().Install();
        }

        /// <summary>
        /// Unattended install or upgrade, driven only by InstallCliOptions. Any exception prints
        /// its message, waits for Enter and exits the process with ExitFailure instead of
        /// propagating.
        /// </summary>
        private void HandleSilentInstall(InstallCliOptions installOptions)
        {
            ModelBase.ErrorHandler = new InteractiveErrorHandler(false);

            InstallerState.SetExitCommand("--wait-for-keypress");

            // A default Serilog logger is installed before any PostInstallSteps call runs.
            Serilog.Log.Logger = LoggerFactory.CreateDefaultLogger(out _);
            Console.WriteLine("Silent mode...");
            try
            {
                // On a fresh install (Upgrade false) the SFTP service is registered and so also
                // started. On an upgrade nothing is registered, and the service starts only if
                // ResumeSsh is set; for example, an upgrade with ResumeSsh false leaves it
                // stopped.
                var buruServiceConfiguration = new ServiceConfiguration
                {
                    RegisterAsService = !installOptions.Upgrade
                };
                buruServiceConfiguration.StartImmediately = (buruServiceConfiguration.RegisterAsService || installOptions.ResumeSsh);

                // The web admin service is registered only on a fresh install with WebAdmin set.
                // On an upgrade it starts only when ResumeWa is set.
                var buruwaServiceConfiguration = new WAServiceConfiguration
                {
                    RegisterAsService = !installOptions.Upgrade && installOptions.WebAdmin
                };
                buruwaServiceConfiguration.StartImmediately = (buruwaServiceConfiguration.RegisterAsService || installOptions.ResumeWa);

                LicenseMode? licm = LicenseMode.TrialMonth;
                // A trial key, when given, is loaded through PostInstallSteps.LoadLicense. The
                // first argument is true on a fresh install and false on an upgrade.
                if (installOptions.TrialKey != null)
                {
                    licm = PostInstallSteps.LoadLicense(
                        !installOptions.Upgrade,
                        installOptions.TrialKey,
                        _sp);
                }

                var sshEndpointConfiguration = new SSHEndpointConfiguration();
                // A port of zero or below keeps the endpoint defaults. A positive port, for
                // example 2222, replaces the default and clears UseDefault.
                if (installOptions.SshPort > 0)
                {
                    sshEndpointConfiguration.Port = installOptions.SshPort;
                    sshEndpointConfiguration.UseDefault = false;
                }

                var waEndpointConfiguration = new WAEndpointConfiguration();

                if (installOptions.Upgrade)
                {
                    PostInstallSteps.RemoveObsoleteFiles();
                }

                // An upgrade rewrites the listeners in the existing server config only when a port
                // was given. A fresh install initializes the configuration and writes both the SSH
                // and the web admin endpoints.
                if (installOptions.Upgrade)
                {
                    if (installOptions.SshPort > 0)
                    {
                        ListenerConfigUpdater
                            .UpdateConfiguration(Const.ServerConfigPath, sshEndpointConfiguration.GetEndpoints());
                    }
                }
                else
                {
                    PostInstallSteps.InitializeConfiguration();
                    PostInstallSteps.ConfigureEndpoints(sshEndpointConfiguration, waEndpointConfiguration);
                }

                // Both services are registered before either one is started.
                if (buruServiceConfiguration.RegisterAsService)
                {
                    PostInstallSteps.InstallSftpService(buruServiceConfiguration.ToOptions());
                }

                if (buruwaServiceConfiguration.RegisterAsService)
                {
                    PostInstallSteps.InstallWebAdminService(buruwaServiceConfiguration.ToOptions());
                }

                if (buruServiceConfiguration.StartImmediately)
                {
                    PostInstallSteps.StartSftpService(buruServiceConfiguration);
                }

                if (buruwaServiceConfiguration.StartImmediately)
                {
                    PostInstallSteps.StartWebAdminService(buruwaServiceConfiguration);
                }

                Console.WriteLine("Done.");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine("Press enter to close the window.");
                Console.ReadLine();
                Environment.Exit((int)ReturnCode.ExitFailure);
            }
        }

        protected void HandleGenerateAllKey(GenerateAllKeysCliOptions opts)
        {
            // Uses the given path, or Const.DefaultKeysFolder when no path is given.
            KeyGenerator.GenerateAllKeys(opts.Path ?? Const.DefaultKeysFolder, true);
        }

        /// <summary>
        /// Algorithm and size are passed by ref, so the generator may change them. For that reason
        /// the printed algorithm name is read back from the generated key, not from the options.
        /// </summary>
        protected void HandleGenerateSingleKey(GenerateSingleKeyCliOptions opts)
        {
            try
            {
                var size = GetKeySizeFrom(opts);
                AsymmetricKeyAlgorithmName alg = opts.Algorithm;
                var key = KeyGenerator.GenerateKey(ref alg, ref size);
                key.SaveToFile(opts.KeyFile, null, KeyFileFormat.OpenSsh);
                var keyAlg = KeyAlgorithm.GetAlgorithmName(key, true);
                StdOut.Info.Print($"Generated [s]{keyAlg}[/] private SSH key and saved to [s]{opts.KeyFile}[/].");
            }
            catch (DirectoryNotFoundException)
            {
                // A missing output directory becomes an ArgumentException that names the
                // directory.
                var outDir = Path.GetDirectoryName(opts.KeyFile);
                throw new ArgumentException($"Directory '{outDir}' does not exist").Rethrow();
            }
        }

        /// <summary>
        /// For non-ECDSA keys a curve is rejected and KeySize is returned. For ECDSA, a positive
        /// KeySize together with a curve throws. A curve yields its enum value cast to int;
        /// otherwise KeySize is returned, so ECDSA with KeySize 0 and no curve returns 0.
        /// </summary>
        private static int GetKeySizeFrom(GenerateSingleKeyCliOptions opts)
        {
            if (opts.Algorithm != AsymmetricKeyAlgorithmName.ECDSA)
            {
                if (opts.Curve != null)
                {
                    throw new ArgumentException("Curve is only supported for ECDSA keys.").Rethrow();
                }

                return opts.KeySize;
            }

            if (opts is { KeySize: > 0, Curve: not null })
            {
                throw new ArgumentException("Cannot set both key bit length and curve.").Rethrow();
            }

            return opts.Curve != null ? (int)opts.Curve : opts.KeySize;
        }

        /// <summary>
        /// Finds the user-config file from the given path, then imports its users through the
        /// container's IUserManager.
        /// </summary>
        private void HandleFilezillaUserImport(FilezillaUserImportCliOptions opts)
        {
            var path = FilezillaUserConfigImporter.GetUserConfig(opts.ConfigPath);
            var um = _sp.Resolve<IUserManager>();
            var cfgImporter = new FilezillaUserConfigImporter(path, um);
            cfgImporter.Import();
        }
    }
}
