namespace Rebex.Sftp;

using Serilog;

/// <summary>
/// Runs a setup step and prints its outcome: OK, WARN when the result is not good, FAIL when it throws.
/// </summary>
public static class ConsoleSteps
{
    public static void Execute(InteractiveConsole console, string title, Action step)
        => Execute<object?>(console, title, () => { step(); return null; }, null);

    public static T Execute<T>(InteractiveConsole console, string title, Func<T> step, Func<T, bool>? succeeded)
    {
        try
        {
            var result = step();
            console.WriteStep(succeeded?.Invoke(result) ?? true ? "OK" : "WARN", title);
            return result;
        }
        catch
        {
            console.WriteStep("FAIL", title);
            throw;
        }
    }
}

public class InteractiveConsole
{
    public static InteractiveConsole Default { get; } = new();

    public void WriteStep(string status, string title) => Output.Status.WriteLine($"[{status,-4}] {title}");

    /// <summary>
    /// Asks a yes/no question; without an interactive input the default answer is taken.
    /// </summary>
    public bool Confirm(string prompt, bool defaultValue)
    {
        if (Console.IsInputRedirected) return defaultValue;
        Console.Out.Write($"{prompt} [{(defaultValue ? "Y/n" : "y/N")}] ");
        var answer = Console.ReadLine()?.Trim();
        return string.IsNullOrEmpty(answer) ? defaultValue : answer.StartsWith("y", StringComparison.OrdinalIgnoreCase);
    }
}

public static class ErrorReporting
{
    /// <summary>
    /// Logs the details of an error the user was already told about.
    /// </summary>
    public static void Report(Exception error) => Log.Debug(error, "Setup step failed: {Message}", error.Message);
}
