/*
 * Entry point of the console server. It parses the command line, applies the common options and
 * then the verb options to an AppBootstrap, builds a Windsor kernel from it and hands the verb to
 * ConsoleAppVerbHandler. The run verb is the only one whose handler must return a server object,
 * which is started in the foreground or as a Windows service; every other verb must return null.
 * Exceptions become exit codes.
 */
namespace Rebex.SftpServer.ConsoleApp;

using Rebex.BuruSftp.Shared;
using Rebex.SftpServer.Cli;
using Spectre.Console;

internal class Program
{
    internal static int Main(string[] args)
    {
        var parseResult = CommandLine.Parse(ConsoleAppVerbHandler.SupportedVerbTypes, args);
        // A parse that yields no options still gets a baseline object, so the color, output and
        // key-wait flags here and in the finally block need no null checks.
        var options = (VerbOptionsBase)parseResult.Options ?? new VerbOptionsBaseline();

        if (options.NoColor) Output.DisableColors();
        // Output is restricted only after a successful parse, so a failed parse keeps full output.
        if (options.OutputRestricted && parseResult is ParseSuccess) Output.RestrictOutput();

        // An installer's exit switch holds for the run that set it only.
        InstallerState.SetExitCommand(null);
        var bootstrap = new AppBootstrap();
        bootstrap.Apply(options);
        PluginRegistration.RegisterPlugins();

        try
        {
            // A false result means the arguments were invalid, while true with null options means
            // no verb was given; the two map to different exit codes.
            if (!CommandLine.TryGetVerbOptions(parseResult, Path.Combine("burusftp", "_index"), out var verbOptions))
                return (int)ExitCode.InvalidArguments;

            if (verbOptions is null)
                return (int)ExitCode.NoVerb;

            bootstrap.Apply(verbOptions);
            // First-run setup runs once on a new data folder or after init; install runs it itself.
            if (verbOptions is not (Cli.InitCliOptions or Cli.InstallCliOptions or Cli.UninstallCliOptions)) Setup.SetupState.EnsureSetup();

            // The kernel is built after both Apply calls because the registrations place this
            // bootstrap instance into the container.
            var kernel = RegistrationExtensions.Create(bootstrap).Kernel;
            var handler = new ConsoleAppVerbHandler(kernel);

            if (verbOptions is Cli.RunCliOptions)
            {
                bootstrap.ApplyLogging(verbOptions, kernel.ResolveRequired<RuntimeConfigOptions>().Logging);
                bootstrap.StartLogging();

                Output.Terminal.MarkupLine($"Buru SFTP Server version [s]{ReleaseInfo.versionString}[/] (component version [s]{typeof(IRuntimeContent).Assembly.GetName().Version}[/])");
                Output.Terminal.MarkupLine("Loading configuration [s]" + CommonConstants.ConfigurationFullPath.EscapeMarkup() + "[/]");
                Output.Terminal.MarkupLine("Loading aliases [s]" + CommonConstants.AliasDatabaseFullPath.EscapeMarkup() + "[/]");
                Output.Terminal.MarkupLine("Loading users [s]" + CommonConstants.UserDatabaseFullPath.EscapeMarkup() + "[/]");

                ServiceWrapping.ValidateLicense(kernel);
                // The server is created inside the callback so that service mode can start it from
                // the service host; OnServerStarted runs only after the handler returned a server.
                ServiceWrapping.Run(verbOptions.RunAsService, () =>
                {
                    var result = handler.HandleVerb(verbOptions);
                    if (result is null)
                        throw new InvalidOperationException("The handler returned null");

                    bootstrap.OnServerStarted();
                    return result;
                });
            }
            else
            {
                var result = handler.HandleVerb(verbOptions);
                if (result is not null)
                    throw new InvalidOperationException("The handler returned non-null");
            }
        }
        catch (Exception ex)
        {
            return (int)ExitCodeMapper.FromException(ex);
        }
        finally
        {
            // Runs on every path, including the early returns, so a requested key wait (by the
            // command line or by the installer) and the bootstrap shutdown always happen.
            options.WaitForKeyPress |= InstallerState.ExitCommand == "--wait-for-keypress";
            options.WaitForKeyPressIfRequested();
            bootstrap.Shutdown();
        }

        return 0;
    }
}
