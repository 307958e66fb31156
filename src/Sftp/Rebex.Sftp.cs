/*
 * Decides, for each SSH login, whether a process is started and, for terminal shells, runs that
 * process; it also provides the startup steps that create, check and prepare the server's files.
 * GetAuthenticationResult merges the user's preferences with the defaults and picks a result by
 * shell type. Only TerminalAuthenticationResult creates a process: a Terminal that records size
 * and channel, starts the shell in StartAsync, forwards client bytes into the shell's input pipe
 * and shuts down in CloseAsync. StartAsync uses the channel and command line stored by
 * InitializeAsync, so it runs after it. Program.Normalize runs the startup steps in a fixed order.
 */
using Castle.MicroKernel;
using Castle.Windsor;
using FluentValidation;
using Rebex.SftpServer;
using Rebex.SftpServer.Terminal;
using Rebex.SftpServer.WebConfig;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using YamlDotNet.Core;
using static Rebex.Sftp.ConsoleSteps;

namespace Rebex.Sftp;

/// <summary>
/// Result for ShellType.None; CreateProcess returns null, so no process is created.
/// </summary>
public struct ProcessAuthenticationResult : IProcessAuthenticationResult
{
    public Terminal? CreateProcess()
    {
        return null;
    }
}

/// <summary>
/// Result for ShellType.Server; it also returns null from CreateProcess.
/// </summary>
public struct ServerAuthenticationResult : IProcessAuthenticationResult
{
    public Terminal? CreateProcess()
    {
        return null;
    }
}


/// <summary>
/// Holds what a terminal needs to start; the properties are init-only, so they are set only in an
/// object initializer, as GetAuthenticationResult does, and the hidden backing fields keep the
/// debugger view to the properties.
/// </summary>
public class TerminalAuthenticationResult : IProcessAuthenticationResult
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly string homeDirectory;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly string shellPath;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly ClientEnvironment environment;

    public string HomeDirectory
    {
        get => homeDirectory;
        init => homeDirectory = value;
    }

    public string ShellPath
    {
        get => shellPath;
        init => shellPath = value;
    }

    public ClientEnvironment Environment
    {
        get => environment;
        init => environment = value;
    }

    /// <summary>
    /// Each call builds a new Terminal; a null ShellPath or HomeDirectory makes its constructor
    /// throw ArgumentNullException at this point.
    /// </summary>
    public Terminal? CreateProcess() => new Terminal(Environment, ShellPath, HomeDirectory);
}

/// <summary>
/// Handles a user login by creating a custom per-user sftp server processes.
/// </summary>
/// <param name="defaultSettings">Default settings for the login handler</param>
/// <param name="terminalProcessCreationPolicy">Terminal process policy</param>
public class AuthenticationHandler(DefaultSettings defaultSettings, ProcessCreationPolicy terminalProcessCreationPolicy) : IProcessAuthenticationHandler
{
    /// <summary>
    /// Null arguments fail at construction, not at the first login.
    /// </summary>
    private readonly DefaultSettings defaultSettings =
        defaultSettings ?? throw new ArgumentNullException(nameof(defaultSettings));

    private readonly ProcessCreationPolicy terminalProcessCreationPolicy =
        terminalProcessCreationPolicy ?? throw new ArgumentNullException(nameof(terminalProcessCreationPolicy));

    /// <summary>
    /// Returns a failure only when policy denies a terminal; the None and Server cases succeed
    /// without starting a process, and unknown shell types throw.
    /// </summary>
    public Result<IProcessAuthenticationResult> GetAuthenticationResult(User userInfo, ClientEnvironment? environment)
    {
        // get the per-user settings
        var preferences = userInfo.AuthenticationPreferences.WithDefaults(defaultSettings);

        // choose the appropriate handler based on the shell type specified in the database
        switch (preferences.ShellType)
        {
            case ShellType.None:
                return new ProcessAuthenticationResult();

            case ShellType.Server:
                return new ServerAuthenticationResult();

            case ShellType.Terminal:
                // When the client sent no environment, the policy is asked about a null shell
                // type.
                if (!terminalProcessCreationPolicy.IsAllowed((environment?.ShellType)))
                {
                    Log.Warning("User {User} requested Terminal shell - process policy does not allow starting a terminal.",
                                userInfo.Username);
                    return Result<IProcessAuthenticationResult>.Failure("Process policy does not allow starting a terminal.");
                }

                // Home and Shell are used with null-forgiving operators, so a missing value fails
                // later when CreateProcess builds the Terminal.
                return new TerminalAuthenticationResult
                {
                    HomeDirectory = preferences.Home!,
                    Environment = environment,
                    ShellPath = preferences.Shell!,
                };

            // Any other ShellType value throws instead of returning a failure result.
            default:
                throw new NotSupportedException();
        }
    }
}

/// <summary>
/// Handles terminal requests
/// </summary>
public class Terminal : IProcess, IAsyncDisposable
{
    /// <summary>
    /// channel is set in InitializeAsync; shell, shellProcess and inputStream are set in
    /// StartAsync.
    /// </summary>
    private ProcessChannel? channel;
    private ShellProcessInfo? shell;

    /// <summary>
    /// Terminal columns and rows, zero until InitializeTerm receives a positive value.
    /// </summary>
    private short x;
    private short y;
    private string? term;
    private string? commandLine;

    private readonly ClientEnvironment? environment;
    private readonly string homeDirectory;
    private readonly string shellPath;
    private ShellProcess? shellProcess;

    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting CompletionTask or InitializationTask from
    /// running inline on the thread that completes them.
    /// </summary>
    private readonly TaskCompletionSource completionTaskSource =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

    private readonly TaskCompletionSource initializationTaskSource =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Becomes 1 on the first CloseAsync through Interlocked.Exchange, so the shell process is
    /// waited on and disposed once.
    /// </summary>
    private int closed = 0;
    /// <summary>
    /// WritePacketAsync and EndOfStreamAsync dereference this with '!', so they depend on
    /// StartAsync having succeeded.
    /// </summary>
    private PipeStream? inputStream;

    public Terminal(ClientEnvironment? environment, string shellPath, string homeDirectory)
    {
        this.shellPath = shellPath ?? throw new ArgumentNullException(nameof(shellPath));
        this.homeDirectory = homeDirectory ?? throw new ArgumentNullException(nameof(homeDirectory));
        this.environment = environment;
    }

    string IProcess.Name => "shell";

    /// <summary>
    /// Math.Max of these two constants is always 262144.
    /// </summary>
    int IProcess.MaxPayloadSize => Math.Max(16384, 262144);

    public int ProcessId => 0;

    public Type Type => GetType();

    public Task CompletionTask => completionTaskSource.Task;

    public Task InitializationTask => initializationTaskSource.Task;


    /// <summary>
    /// Only positive sizes overwrite the stored ones: after (80, 24), a call with x = 0 keeps 80.
    /// Before StartAsync there is no shellProcess, so the sizes are only kept for creation;
    /// afterwards a LinuxShellProcess is resized when both are positive.
    /// </summary>
    void IProcess.InitializeTerm(string term, int x, int y)
    {
        this.term = term;

        if (x > 0)
            this.x = (short)x;

        if (y > 0)
            this.y = (short)y;

        // notify shell
        if ((shellProcess is LinuxShellProcess lsp)
                && this.x > 0 && this.y > 0)
        {
            lsp.SetWindowSize(this.x, this.y);
        }
    }

    /// <summary>
    /// Only stores values; a null commandLine means the configured shell path is run.
    /// </summary>
    Task IProcess.InitializeAsync(ProcessChannel channel, string? commandLine)
    {
        this.channel = channel ?? throw new ArgumentNullException(nameof(channel));
        this.commandLine = commandLine;

        return Task.CompletedTask;
    }

    async Task IProcess.StartAsync()
    {
        try
        {
            // A command line from the client takes precedence over the user's shell path.
            var shellProcessResult = await ShellProcessResult.CreateAsync(
                term,
                x,
                y,
                environment,
                channel,
                commandLine ?? shellPath,
                homeDirectory).ConfigureAwait(false);

            this.shellProcess = shellProcessResult.ShellProcess;
            this.inputStream = shellProcessResult.Input;
            this.shell = shellProcessResult.Shell;

            // TrySetResult and TrySetException do not throw if the task is already complete.
            initializationTaskSource.TrySetResult();
        }
        catch (Exception ex)
        {
            // The failure reaches both InitializationTask observers and the caller, which gets it
            // rethrown.
            initializationTaskSource.TrySetException(ex);
            throw;
        }
    }

    /// <summary>
    /// Writes a packet from client - to process.
    /// </summary>
    /// <param name="data">Packet with data.</param>
    ValueTask IProcess.WritePacketAsync(PacketSegment<byte> data)
        => new(inputStream!.WriteAsync(data.Array!, data.Offset, data.Count));

    /// <summary>
    /// Called when end of stream from client is signalled.
    /// </summary>
    /// <returns>Returns a <see cref="Task"/>, which completes when the operation completes.</returns>
    Task IProcess.EndOfStreamAsync()
    {
        // Closing the input pipe is how the shell receives end of input from the client.
        inputStream!.Close();
        return Task.CompletedTask;
    }

    public async Task CloseAsync()
    {
        try
        {
            // Only the first caller waits for and disposes the process; later calls go straight to
            // completing CompletionTask.
            if (Interlocked.Exchange(ref closed, 1) == 0)
            {
                var process = shellProcess;
                if (process != null)
                {
                    var task = process.WaitForExitAsync();

                    // Waits at most one second for the shell to exit, then disposes it whether or
                    // not it has exited.
                    await Task.WhenAny(task, Task.Delay(1000)).ConfigureAwait(false);

                    process.Dispose();
                }
            }

            // signal termination
            completionTaskSource.TrySetResult();
        }
        catch (Exception ex)
        {
            // An error while waiting or disposing faults CompletionTask and is rethrown.
            completionTaskSource.TrySetException(ex);
            throw;
        }
    }

    /// <summary>
    /// Delegates to CloseAsync, so disposing after closing only retries completing CompletionTask,
    /// which is already complete.
    /// </summary>
    public async ValueTask DisposeAsync() => await CloseAsync();
}


public static class Program
{
    private static readonly InteractiveConsole console = InteractiveConsole.Default;

    /// <summary>
    /// Group 1 captures the property name from the deserializer's message; group 2, the type name,
    /// is not read.
    /// </summary>
    private static readonly Regex unsupportedKeyRegex = new Regex(@"^Property '([^']+)' not found on type '([^']+)'", RegexOptions.Compiled);

    /// <summary>
    /// Acts only when the config file is missing. With generateKeys the user is asked, defaulting
    /// to yes; without it keys are generated only when none exist. An existing config leaves keys
    /// untouched.
    /// </summary>
    public static void Initialize(bool generateKeys)
    {
        if (!File.Exists(ServerSettings.ConfigPath))
        {
            Execute(console, "Creating initial server configuration file", () => {
                File.Copy(Path.Join(ServerSettings.SampleDataPath, "config-default.yaml"), ServerSettings.ConfigPath);
            });

            if (generateKeys)
            {
                if (console.Confirm("Generate SSH keys?", defaultValue: true))
                {
                    KeysUi.GenerateKeys(ServerSettings.KeyPath, replaceExisting: true);
                }
            }
            else
            {
                if (!AnyKeysExist())
                {
                    KeysUi.GenerateKeys(ServerSettings.KeyPath, replaceExisting: true);
                }
            }
        }
    }

    /// <summary>
    /// Copies the sample aliases file only when none exists, so an existing file is never
    /// overwritten.
    /// </summary>
    public static void ConfigureAliases()
    {
        if (!File.Exists(ServerSettings.AliasesPath))
        {
            Execute(console, "Creating initial SSH aliases file", () => {
                File.Copy(Path.Join(ServerSettings.SampleDataPath, "aliases-default"), ServerSettings.AliasesPath);
            });
        }
    }

    /// <summary>
    /// Like ConfigureAliases, the sample is copied only when the web config file is missing.
    /// </summary>
    public static void ConfigureWebConfig()
    {
        if (!File.Exists(ServerSettings.WebConfigPath))
        {
            Execute(console, "Creating initial webadmin configuration page", () => {
                File.Copy(Path.Join(ServerSettings.SampleDataPath, "webconfig-default.yaml"), ServerSettings.WebConfigPath);
            });
        }
    }

    /// <summary>
    /// Unrecognised causes print the whole exception text plus the inner message, if any.
    /// </summary>
    private static void HandleYamlException(YamlException yamlException)
    {
        var error = DescribeYamlException(yamlException);

        if (error is null)
        {
            WriteLine(yamlException.ToString());
            if (yamlException.InnerException != null)
                WriteLine(yamlException.InnerException.Message);
        }
        else
        {
            WriteLine(error);
        }
    }

    /// <summary>The line and cause of a configuration error, or null when the cause is not recognised.</summary>
    internal static string? DescribeYamlException(YamlException yamlException)
    {
        var innerException = yamlException.InnerException;
        string? error;

        switch (innerException)
        {
            case SerializationException e
                    when unsupportedKeyRegex.IsMatch(e.Message):
            {
                error = $"Unsupported configuration key '{unsupportedKeyRegex.Match(e.Message).Groups[1].Value}' on line {yamlException.Start.Line}";
                break;
            }

            // Matches on the inner message text; an ArgumentException without that phrase falls
            // through to default and yields null.
            case ArgumentException when yamlException.InnerException?.Message.Contains("is not a valid value") is true:
            {
                error = $"Invalid value on line {yamlException.Start.Line}: {innerException.Message}.";
                break;
            }

            case InvalidCastException:
            {
                error = $"Invalid value on line {yamlException.Start.Line}.";
                break;
            }

            case FormatException:
            {
                error = $"Invalid value format on line {yamlException.Start.Line}: {innerException.Message}.";
                break;
            }

            // Overflow errors get the same wording as format errors.
            case OverflowException:
            {
                error = $"Invalid value format on line {yamlException.Start.Line}: {innerException.Message}.";
                break;
            }

            default:
            {
                error = null;
                break;
            }
        }

        return error;
    }

    /// <summary>
    /// False when the key directory is missing; otherwise the answer comes from the files KeyUtils
    /// finds there.
    /// </summary>
    internal static bool AnyKeysExist()
    {
        if (Directory.Exists(ServerSettings.KeyPath))
        {
            var files = KeyUtils.GetKeyFiles(ServerSettings.KeyPath);
            return files.Any;
        }

        return false;
    }

    internal static void WriteLine(string text) => ConsoleOutput.Instance.WriteLine(text);

    /// <summary>
    /// Builds and installs a Windsor container and returns its kernel; the caller owns it and
    /// disposes it, as Normalize does.
    /// </summary>
    public static IKernel Configure()
    {
        return Execute(console, "Initializing environment", () => {
            return ContainerInstallation.Install(ContainerExtensions.Prepare(new WindsorContainer()), new ApplicationInstaller());
        }, null).Kernel;
    }

    public static void CheckConfig()
    {
        Execute(console, "Checking config.yaml", () => {
            try
            {
                // The parse result is discarded; this step checks only that the file parses.
                KeyValueBasedConfig.Parse(File.ReadAllText(ServerSettings.ConfigPath), acceptDefaults: true);
            }
            catch (YamlException e)
            {
                // After printing and reporting, the exception is rethrown so Execute sees the step
                // fail.
                HandleYamlException(e);
                ErrorReporting.Report(e);
                throw;
            }
        });
    }

    public static void CheckWebConfig()
    {
        Execute(console, "Checking webconfig.yaml", () => {
            try
            {
                var config = WebConfiguration.LoadOrDefault(ServerSettings.WebConfigPath);

                var validator = new WebConfigurationValidator();
                // ValidateAndThrow throws FluentValidation's ValidationException, which the
                // YamlException catch below does not handle.
                validator.ValidateAndThrow(config);
            }
            catch (YamlException e)
            {
                HandleYamlException(e);
                ErrorReporting.Report(e);
                throw;
            }
        });
    }

    public static void CheckLicense(IKernel kernel)
    {
        // The second delegate judges the returned value; here the Verify result itself is that
        // judgement.
        Execute(console, "Checking license", () => {
            var licenseManager = ContainerExtensions.GetRequired<LicenseManager>(kernel);
            return licenseManager.Verify();
        }, valid => valid);
    }

    public static void PatchUserDatabase(UserDatabase database)
    {
        Execute(console, "Patching user database to current version", () => {
            UserDatabaseMaintenance.Patch(database);
        });
    }

    public static void CheckUsers(IEnumerable<User> users, IValidator<User> validator)
    {
        // The step counts as passing only when no errors are returned; any errors are printed
        // afterwards either way.
        var errors = Execute(console,
                "Checking users.ldb",
                () => {
                    return UserDatabaseMaintenance.ValidateAll(users, validator);
                }, result => result.Length == 0);

        UserDatabaseMaintenance.PrintErrors(errors);
    }

    /// <summary>
    /// Files are created before they are checked, and both checks run before the container is
    /// built.
    /// </summary>
    public static void Normalize(bool generateKeys)
    {
        Initialize(generateKeys);
        ConfigureAliases();
        ConfigureWebConfig();

        CheckConfig();
        CheckWebConfig();

        // Disposing the kernel at the end releases the components resolved from it.
        using (var kernel = Configure())
        {
            var repository = kernel.Resolve<UserRepository>();
            var database = kernel.Resolve<UserDatabase>();
            var validator = kernel.Resolve<IValidator<User>>();

            // The database is patched before the users are read and validated.
            PatchUserDatabase(database);
            CheckUsers(repository.GetAll(), validator);
            CheckLicense(kernel);
        }
    }
}
