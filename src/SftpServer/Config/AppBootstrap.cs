namespace Rebex.SftpServer.Config;

using System.Text;
using Rebex.SftpServer.Cli;
using Serilog;
using Serilog.Core;
using Serilog.Events;

/// <summary>
/// Process-wide start and end: logging and the configuration loader.
/// </summary>
public class AppBootstrap
{
    private LoggerConfiguration? loggerConfiguration;

    public IConfigurationLoader ConfigurationLoader { get; } = new ConfigurationLoader();

    public void Apply(VerbOptionsBase options) => Log.Logger = LoggerFactory.CreateDefaultLogger(out _);

    /// <summary>
    /// Logs at the configured level to the console and to the verb's startup log file.
    /// </summary>
    public void ApplyLogging(VerbOptionsBase options, LoggingOptions logging)
    {
        loggerConfiguration = new LoggerConfiguration().MinimumLevel.Is(logging.Level).WriteTo.Console();
        if (options.StartupLogFileSetup?.FilePath is { } file) loggerConfiguration.WriteTo.File(file);
    }

    public void StartLogging()
    {
        if (loggerConfiguration is not null) Log.Logger = loggerConfiguration.CreateLogger();
    }

    public void OnServerStarted() => Log.Information("Server started, data folder {Folder:l}.", AppDataPath.InstallationDirectory);

    public void Shutdown() => Log.CloseAndFlush();
}

public interface IConfigurationLoader
{
    BuruSftpConfiguration Load();
}

public class ConfigurationLoader : IConfigurationLoader
{
    public BuruSftpConfiguration Load() => KeyValueBasedConfig.Load(AppDataPath.ConfigPath);
}

public static class LoggerFactory
{
    /// <summary>
    /// Information and above to standard error, so command output on standard output stays clean.
    /// </summary>
    public static Logger CreateDefaultLogger(out LoggingLevelSwitch levelSwitch)
    {
        levelSwitch = new LoggingLevelSwitch(LogEventLevel.Information);
        return new LoggerConfiguration().MinimumLevel.ControlledBy(levelSwitch)
            .WriteTo.Console(standardErrorFromLevel: LogEventLevel.Verbose).CreateLogger();
    }
}

public static class PluginRegistration
{
    /// <summary>
    /// Makes the legacy code pages (used by FTP clients and FileZilla files) available.
    /// </summary>
    public static void RegisterPlugins() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
}

/// <summary>
/// Where a command writes its startup log; null for none.
/// </summary>
public sealed class StartupLogFileSetup(string? filePath)
{
    public static StartupLogFileSetup None { get; } = new(null);

    public string? FilePath { get; } = filePath;

    public static StartupLogFileSetup CreateDateSpecified(string folder)
        => new(Path.Combine(folder, $"burusftp-{DateTime.Now:yyyy-MM-dd}.log"));
}
