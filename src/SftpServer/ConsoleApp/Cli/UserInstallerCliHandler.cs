/*
 * Uninstalls two Windows services in sequence: the web administration service first, then the main
 * SFTP server service. Each one is checked for registration, confirmed with the user, stopped and
 * then unregistered. Every step is wrapped by the shared BuruExceptionDialog instance.
 */
#nullable enable

using DasMulli.Win32.ServiceUtils;
using Rebex.BuruSftp.Common.Data;
using Spectre.Console;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
    /// <summary>
    ///     Handles uninstall of the service types.
    /// </summary>
    public class UserInstallerCliHandler
    {
        /// <summary>
        /// Control handlers for the two services. Both are required non-null by the constructor.
        /// </summary>
        private readonly ServiceControlHandler _buruSvcInstallHandler;
        private readonly ServiceControlHandler _buruwaSvcInstallHandler;
        private readonly BuruExceptionDialog _excHandler = BuruExceptionDialog.Instance;

        /// <summary>
        ///     Creates new handler instance.
        /// </summary>
        public UserInstallerCliHandler(ServiceControlHandler buruSvcInstallHandler, ServiceControlHandler buruwaSvcInstallHandler)
        {
            _buruSvcInstallHandler = buruSvcInstallHandler ?? throw new ArgumentNullException(nameof(buruSvcInstallHandler));
            _buruwaSvcInstallHandler = buruwaSvcInstallHandler ?? throw new ArgumentNullException(nameof(buruwaSvcInstallHandler));
        }

        /// <summary>
        ///     Uninstalls the service type.
        /// </summary>
        public void UninstallService()
        {
            AnsiConsole.WriteLine("Rebex Buru SFTP Server uninstaller");
            AnsiConsole.WriteLine();

            CmdLine.Contains("--wait-for-keypress");

            // The web administration service is handled before the main server service.
            DoUninstall(_buruwaSvcInstallHandler, "Rebex Buru SFTP Server Web Administration");
            Console.WriteLine();
            DoUninstall(_buruSvcInstallHandler, "Rebex Buru SFTP Server");

            AnsiConsole.MarkupLine("[blue]Uninstallation completed successfully[/]");
        }

        /// <summary>
        /// Handles one service. Returns early when the service is not registered or the user
        /// declines, so Stop and Uninstall run only for a registered service whose removal was
        /// confirmed.
        /// </summary>
        private void DoUninstall(ServiceControlHandler installer, string name)
        {
            var isInstalled = _excHandler.Invoke($"Checking whether {name} is registered as Windows Service",
                installer.Exists);

            if (!isInstalled)
            {
                Console.WriteLine($"{name} is not registered as Windows Service");
                return;
            }

            if (!_excHandler.ConfirmAction($"Uninstall {name}", true)) return;

            // Stop runs before Uninstall so the service is halted before it is unregistered.
            _excHandler.Invoke("Stopping service", installer.Stop);
            _excHandler.Invoke("Uninstalling", installer.Uninstall);
        }
    }
}
