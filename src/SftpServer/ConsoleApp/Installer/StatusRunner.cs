using Rebex.BuruSftp.BuruPostInstaller;

namespace Rebex.SftpServer.ConsoleApp.Installer;

public static class StatusRunner
{
    public static T RunWithStatus<T>(IStatusDisplay status, string text, Func<T> func, string? doneText)
    {
        T result = default!;
        status.Run(text, () => result = func(), doneText);
        return result;
    }

    public static void RunActionWithStatus(IStatusDisplay status, string text, Action action) => status.Run(text, action, null);

    public static ServiceAccount AskServiceAccount(IPrompter prompt, string question) => new(prompt.Ask(question, "SYSTEM").Trim());
}

/// <summary>The account a service runs as. Built-in Windows accounts stand for the account that starts the service.</summary>
public sealed record ServiceAccount(string UserName)
{
    private static readonly string[] BuiltIn = { "SYSTEM", "LocalSystem", "LocalService", "NetworkService", @"NT AUTHORITY\SYSTEM", @"NT AUTHORITY\LocalService", @"NT AUTHORITY\NetworkService" };

    public bool IsBuiltIn => string.IsNullOrWhiteSpace(UserName) || BuiltIn.Contains(UserName, StringComparer.OrdinalIgnoreCase);
}

public class ServiceAccountValidator
{
    private readonly IStatusDisplay? _status;

    public ServiceAccountValidator(IStatusDisplay? status)
    {
        _status = status;
    }

    /// <summary>Throws when a non-built-in account does not exist on this machine.</summary>
    public void Validate(ServiceAccount account)
    {
        if (account.IsBuiltIn) return;
        void Check()
        {
            if (!AccountSid.TryLookup(account.UserName, out _)) throw new ArgumentException($"User {account.UserName} does not exist.");
        }
        if (_status == null) Check();
        else StatusRunner.RunActionWithStatus(_status, "Checking account " + account.UserName, Check);
    }
}
