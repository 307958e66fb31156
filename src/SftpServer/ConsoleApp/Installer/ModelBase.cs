using System.ComponentModel;
using Spectre.Console;

namespace Rebex.SftpServer.ConsoleApp.Installer;

/// <summary>
/// Base of the installer's configuration models: change notification and the error handler their checks report to.
/// </summary>
public abstract class ModelBase : INotifyPropertyChanged
{
    public static ErrorHandler ErrorHandler { get; set; } = new InteractiveErrorHandler(false);

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Sets the field and raises PropertyChanged when the value changes.</summary>
    protected bool SetProperty<T>(ref T field, T value, string propertyName)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public abstract class ErrorHandler
{
    /// <summary>Reports the error; always false, so a check can return its result.</summary>
    public abstract bool ShowError(string message);

    /// <summary>Reports an error the user may accept; true when accepted.</summary>
    public abstract bool ShowRecoverableError(string message);
}

/// <summary>
/// Prints errors; when interactive, a recoverable error asks whether to continue, otherwise it is not accepted.
/// </summary>
public class InteractiveErrorHandler : ErrorHandler
{
    private readonly bool _interactive;

    public InteractiveErrorHandler(bool interactive)
    {
        _interactive = interactive;
    }

    public override bool ShowError(string message)
    {
        AnsiConsole.MarkupLine("[red]Error:[/] " + message.EscapeMarkup());
        return false;
    }

    public override bool ShowRecoverableError(string message)
    {
        if (!_interactive) return ShowError(message);
        AnsiConsole.MarkupLine("[yellow]Warning:[/] " + message.EscapeMarkup());
        return ConsoleUi.Default.Confirm("Continue anyway", false);
    }
}
