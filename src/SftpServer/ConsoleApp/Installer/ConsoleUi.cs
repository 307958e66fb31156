using Spectre.Console;

namespace Rebex.SftpServer.ConsoleApp.Installer;

public interface IStatusDisplay
{
    /// <summary>Runs the action while showing the text; then shows whether it succeeded.</summary>
    void Run(string text, Action action, string? doneText);
}

/// <summary>Prompts; a prompter shows status lines too.</summary>
public interface IPrompter : IStatusDisplay
{
    bool Confirm(string question, bool defaultValue);

    /// <summary>A null default allows an empty answer.</summary>
    string Ask(string question, string? defaultValue);

    string AskPassword(string prompt);

    /// <summary>Asks twice; on a mismatch shows the message and asks again, or gives up when not repeating.</summary>
    string AskNewPassword(bool repeatOnMismatch, string prompt, string retypePrompt, string mismatchMessage);
}

/// <summary>The installer's console: status lines and prompts through Spectre.Console.</summary>
public sealed class ConsoleUi : IStatusDisplay, IPrompter
{
    public static ConsoleUi Default { get; } = new();

    public void Run(string text, Action action, string? doneText)
    {
        try
        {
            AnsiConsole.Status().Start(text + "...", _ => action());
        }
        catch
        {
            AnsiConsole.MarkupLine(text.EscapeMarkup() + ": [red]failed[/]");
            throw;
        }
        AnsiConsole.MarkupLine(text.EscapeMarkup() + ": [green]" + (doneText ?? "done").EscapeMarkup() + "[/]");
    }

    public bool Confirm(string question, bool defaultValue) => AnsiConsole.Confirm(question.EscapeMarkup(), defaultValue);

    public string Ask(string question, string? defaultValue)
    {
        var prompt = new TextPrompt<string>(question.EscapeMarkup());
        if (defaultValue == null) prompt.AllowEmpty();
        else prompt.DefaultValue(defaultValue);
        return AnsiConsole.Prompt(prompt);
    }

    public string AskPassword(string prompt) => AnsiConsole.Prompt(new TextPrompt<string>(prompt.EscapeMarkup()).Secret());

    public string AskNewPassword(bool repeatOnMismatch, string prompt, string retypePrompt, string mismatchMessage)
    {
        while (true)
        {
            var password = AskPassword(prompt);
            if (AskPassword(retypePrompt) == password) return password;
            AnsiConsole.MarkupLine("[red]" + mismatchMessage.EscapeMarkup() + "[/]");
            if (!repeatOnMismatch) throw new InvalidOperationException(mismatchMessage);
        }
    }
}
