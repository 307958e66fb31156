using Rebex.SftpServer.ConsoleApp.Cli;
using Spectre.Console;

namespace Rebex.SftpServer.ConsoleApp.Installer;

/// <summary>
/// The uninstall verb: copies the users and configuration to a backup folder, then removes the services.
/// </summary>
public class UninstallHandler
{
    private readonly UserInstallerCliHandler _uninstaller;

    public UninstallHandler(UserInstallerCliHandler uninstaller)
    {
        _uninstaller = uninstaller ?? throw new ArgumentNullException(nameof(uninstaller));
    }

    public void BackupUserdataRepo()
    {
        var root = AppDataPath.InstallationDirectory;
        var backup = Path.Combine(root, "backup", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        foreach (var file in new[] { AppDataPath.UserDatabasePath, AppDataPath.ConfigPath, AppDataPath.AliasesPath, AppDataPath.WebConfigPath }.Where(File.Exists))
        {
            var target = Path.Combine(backup, Path.GetRelativePath(root, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
        if (Directory.Exists(backup)) AnsiConsole.MarkupLine($"Users and configuration backed up to [white]{backup.EscapeMarkup()}[/]");
        _uninstaller.UninstallService();
    }
}

/// <summary>Runs installer steps with a status line; a failed step is reported and the run goes on.</summary>
public class BuruExceptionDialog
{
    public static BuruExceptionDialog Instance { get; } = new();

    public T Invoke<T>(string text, Func<T> func)
    {
        try
        {
            return StatusRunner.RunWithStatus(ConsoleUi.Default, text, func, null);
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine("[red]" + ex.Message.EscapeMarkup() + "[/]");
            return default!;
        }
    }

    public void Invoke(string text, Action action) => Invoke(text, () => { action(); return true; });

    public bool ConfirmAction(string question, bool defaultValue) => ConsoleUi.Default.Confirm(question, defaultValue);
}
