using Spectre.Console;

namespace Rebex.SftpServer.ConsoleApp.Installer;

public static class InstallerState
{
    /// <summary>The switch an installer passes to keep the console open when the program ends.</summary>
    public static string? ExitCommand { get; private set; }

    public static void SetExitCommand(string? option) => ExitCommand = option;

    /// <summary>Ctrl+C at a prompt cancels the installation with the cursor shown again.</summary>
    public static void Prepare()
    {
        Console.CancelKeyPress += static (_, _) =>
        {
            AnsiConsole.Cursor.Show();
            AnsiConsole.MarkupLine("[yellow]Installation cancelled.[/]");
        };
    }
}

public static class CmdLine
{
    public static bool Contains(string argument) => Environment.GetCommandLineArgs().Skip(1).Contains(argument, StringComparer.OrdinalIgnoreCase);
}
