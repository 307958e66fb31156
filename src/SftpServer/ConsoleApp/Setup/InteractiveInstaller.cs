/*
 * Runs the interactive console installation. After InstallerState.Prepare it asks in turn whether
 * to install the SFTP service, whether to install the web administration service (then printing
 * its listening endpoints from the web config), and whether to add a password user. Each service
 * install goes through InstallService, which deals with an existing service, collects the run-as
 * account, password and start mode, installs, and can start the service. User creation builds
 * UserAddCliOptions and sends it back through ConsoleAppVerbHandler.HandleVerb, the same path the
 * user add verb takes.
 */
using System;
using System.ServiceProcess;
using Rebex.SftpServer.ConsoleApp.Cli;
using Rebex.SftpServer.Util;
using Rebex.SftpServer.Util.Console;
using Rebex.SftpServer.WebConfig;
using Spectre.Console;

namespace Rebex.SftpServer.ConsoleApp.Setup
{
    using Config = Rebex.SftpServer.ConsoleApp.ConsoleAppVerbHandler;
    // Describes steps and actions typically performed during Buru SFTP Server installation.
    // Uses ConsoleAppVerbHandler to interact with the APIs.
    public class InteractiveInstaller
    {
        /// <summary>
        /// Two handlers of the same type. Which service each one controls depends on what the
        /// container supplies, and InstallService tells the web admin handler apart by reference.
        /// </summary>
        private readonly ServiceControlHandler _buruSvcInstallHandler;
        private readonly ServiceControlHandler _buruwaSvcInstallHandler;
        private readonly Config _handler;
        private readonly IUserManager _userManager;
        private readonly IStatusDisplay _status;
        private readonly IPrompter _prompt;

        public InteractiveInstaller(ServiceControlHandler buruSvcInstallHandler, ServiceControlHandler buruwaSvcInstallHandler, Config handler, IUserManager userManager)
        {
            _buruSvcInstallHandler = buruSvcInstallHandler ?? throw new ArgumentNullException(nameof(buruSvcInstallHandler));
            _buruwaSvcInstallHandler = buruwaSvcInstallHandler ?? throw new ArgumentNullException(nameof(buruwaSvcInstallHandler));
            _handler = handler ?? throw new ArgumentNullException(nameof(handler));
            _userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
            // The status display and the prompter are the same ConsoleUi.Default object.
            _status = _prompt = ConsoleUi.Default;
        }

        public void Install()
        {
            InstallerState.Prepare();

            // Install SSH service
            if (_prompt.Confirm("Install Rebex Buru SFTP Server as Windows Service", true))
            {
                InstallService(_buruSvcInstallHandler);
            }
            else
            {
                StdOut.Info.Print("You can run the application manually by typing [white]burusftp run[/] in the command line.");
            }
            Console.WriteLine();

            // Install Web admin service
            if (_prompt.Confirm("Install Rebex Buru SFTP Server Web Administration as Windows Service", true))
            {
                InstallService(_buruwaSvcInstallHandler);
                var wcfg = WebConfiguration.LoadOrDefault(Const.WebConfigPath);
                wcfg.PrintListeningEndpoints();
            }
            else
            {
                StdOut.Info.Print("You can run the application manually by typing [white]burusftpwa run[/] in the command line.");
            }
            Console.WriteLine();

            // Add user with password
            if (_prompt.Confirm("Add user with password authentication", true))
            {
                AddUser();
            }
            Console.WriteLine();

            // Finish
            StdOut.Info.PrintSuccess("Installation completed successfully");
        }

        private void AddUser()
        {
            // The username defaults to admin. If that user already exists, a warning is printed
            // and the method returns, so no further questions are asked.
            var username = _prompt.Ask("Username", "admin");
            var opts = new UserAddCliOptions
            {
                Username = username,
            };

            var userExists = _userManager.UserExists(opts.Username);
            if (userExists)
            {
                StdOut.Warn.WriteLineMarkup($"User [white]{opts.Username.EscapeMarkup()}[/] already exists.");
                return;
            }

            // Blank input leaves RootDirectory unset, so HandleVerb applies its checks for a user
            // without a root directory.
            var rootPath = _prompt.Ask("Root path (keep empty to disable SFTP access)", null);
            if (!string.IsNullOrWhiteSpace(rootPath))
            {
                opts.RootDirectory = rootPath;
            }
            opts.WebAdmin = _prompt.Confirm("Grant web administration privileges", false);
            opts.Password = _prompt.AskPassword("Password:");

            // The user is created through HandleVerb while a status message shows. For this verb
            // HandleVerb returns null, and the value is not kept.
            StatusRunner.RunWithStatus(_status,
                        "Creating user",
                        () => _handler.HandleVerb(opts),
                        null);
        }

        /// <summary>
        /// If a service already exists and reinstall is declined, the method returns and leaves it
        /// untouched. If reinstall is accepted, the service is stopped first and then installed
        /// over.
        /// </summary>
        private void InstallService(ServiceControlHandler service)
        {
            if (StatusRunner.RunWithStatus(_status, "Checking existing service", () => service.Exists(), null))
            {
                var confirmation = _prompt.Confirm("Service already exists - reinstall", true);
                if (!confirmation)
                {
                    return;
                }
                StatusRunner.RunActionWithStatus(_status, "Stopping service", () => service.Stop());
            }

            // The account is validated before any password is asked. Built-in accounts skip the
            // password prompt and send Optional None.
            var validator = new ServiceAccountValidator(_status);
            var wsrunas = StatusRunner.AskServiceAccount(_prompt, "Run the service as user");
            validator.Validate(wsrunas);

            var siOpts = new SvcInstallCliOptions
            {
                ServiceUser = wsrunas.UserName,
            };
            var pass = wsrunas.IsBuiltIn
                ? null
                : _prompt.AskNewPassword(true,
                               $"Enter password for user {wsrunas.UserName}: ",
                               "Retype password:",
                               "Passwords do not match!");
            siOpts.ServicePassword = pass == null ? Optional<string>.None : Optional<string>.Some(pass);
            // A yes answer selects Automatic start; a no answer selects Manual.
            siOpts.StartMode = _prompt.Confirm("Start automatically when system starts", true)
                ? ServiceStartMode.Automatic
                : ServiceStartMode.Manual;

            service.Install(siOpts);
            // A start that completes but reports failure throws InvalidOperationException. A start
            // timeout prints the manual-run command for the matching service and rethrows.
            if (_prompt.Confirm("Start the service immediately", true))
            {
                try
                {
                    StatusRunner.RunActionWithStatus(_status, "Starting service", () =>
                    {
                        var started = ServiceStarter.StartAsync(service.Options.ServiceName).GetAwaiter().GetResult().Success;
                        if (!started)
                        {
                            throw new InvalidOperationException("Unable to start service.");
                        }
                    });
                }
                catch (System.ServiceProcess.TimeoutException e)
                {
                    ServiceControlHandler.InstallationFailed(service == _buruwaSvcInstallHandler ? "burusftpwa.exe run" : "burusftp.exe run");
                    throw e.PreserveStackTrace();
                }
            }
        }
    }
}
