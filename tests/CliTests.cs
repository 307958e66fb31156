using Rebex.SftpServer;
using Rebex.SftpServer.Cli;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.ConsoleApp;
using Rebex.SftpServer.ConsoleApp.Cli;
using Rebex.SftpServer.Users;
using Rebex.SftpServer.Util.Console;
using Xunit;
using Parser = Rebex.SftpServer.Cli.CommandLine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests;

public sealed class CliTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("buru-cli-").FullName;

    public CliTests() => AppDataPath.Root = _dir;

    public void Dispose()
    {
        AppDataPath.Root = null;
        Output.Reset();
        Directory.Delete(_dir, true);
    }

    private static T Parse<T>(params string[] args)
    {
        var result = Parser.Parse(ConsoleAppVerbHandler.SupportedVerbTypes, args);
        Assert.True(result is ParseSuccess, string.Join("; ", (result as ParseFailure)?.Errors ?? []));
        return Assert.IsType<T>(result.Options);
    }

    internal static (string Out, string Err) Capture(Action action)
    {
        var (savedOut, savedErr) = (Console.Out, Console.Error);
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        Console.SetOut(stdout);
        Console.SetError(stderr);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(savedOut);
            Console.SetError(savedErr);
        }

        return (stdout.ToString(), stderr.ToString());
    }

    internal static (int Code, string Out, string Err) Run(params string[] args)
    {
        var code = 0;
        var (stdout, stderr) = Capture(() => code = Rebex.SftpServer.ConsoleApp.Program.Main(args));
        return (code, stdout, stderr);
    }

    [Fact]
    public void VerbPathOfSeveralWordsWithShortAndLongOptions()
    {
        var key = Parse<UserKeyAddCliOptions>("user", "key", "add", "-u", "bob", "--comment", "laptop", "-i", "AAAA");
        Assert.Equal(("bob", "laptop", "AAAA"), (key.Username, key.Comment, key.Key));

        var path = Parse<PathCliOptions>("path", "--username", "bob", "-v", "data", "--phys=/srv/data");
        Assert.Equal(("bob", "/data", "/srv/data"), (path.Username, path.VirtualPath, path.PhysicalPath));
        Assert.Equal("bob", Parse<PathListCliOptions>("path", "list", "-u", "bob").Username);
    }

    [Fact]
    public void ValuesEnumsNullablesSwitchesAndSeveralValues()
    {
        var add = Parse<UserAddCliOptions>("user", "add", "alice", "--password-auth", "REQUIRED", "--impersonate", "false",
            "--keys", "ssh-ed25519 A", "ssh-rsa B", "--web-admin", "--read-only", "-p");
        Assert.Equal("alice", add.Username);
        Assert.Equal(AuthenticationMode.Required, add.PasswordAuth);
        Assert.False(add.Impersonate);
        Assert.True(add.WebAdmin);
        Assert.True(add.ReadOnly && add.PromptForPassword);
        Assert.Equal(["ssh-ed25519 A", "ssh-rsa B"], add.Keys);
        Assert.Null(add.KeyAuth);
        Assert.Null(add.Note);

        var update = Parse<UserUpdateCliOptions>("user", "update", "alice", "--lock", "2h", "--shell-type", "terminal", "--unlock");
        Assert.Equal((true, true, "2h"), (update.Lock.Lock, update.Lock.untilAvail, update.Lock.untilStr));
        Assert.Equal(UserUpdateCliOptions.ShellTypeExtended.Terminal, update.ShellType);
        Assert.True(update.Unlock);
        Assert.False(Parse<UserUpdateCliOptions>("user", "update", "alice").Lock.Lock);
        Assert.False(Parse<UserUpdateCliOptions>("user", "update", "alice", "--lock").Lock.untilAvail);

        var key = Parse<GenerateSingleKeyCliOptions>("keygen", "k", "-t", "ecdsa", "-c", "NISTP384");
        Assert.Equal(GenerateSingleKeyCliOptions.EcdsaCurve.nistp384, key.Curve);
    }

    [Fact]
    public void DatesAndVersions()
    {
        var trial = Parse<IssueTrialCliOptions>("__issue", "trial", "--output", "f", "--version", "2.1.3",
            "--valid-until", "2030-01-02", "--issued", "2029-12-01");
        Assert.Equal(new Version(2, 1, 3), trial.Version);
        Assert.Equal(new DateTime(2030, 1, 2), trial.ValidUntil);
        Assert.Equal(new DateTime(2029, 12, 1), trial.Issued);

        var bad = Assert.IsType<ParseFailure>(Parser.Parse(ConsoleAppVerbHandler.SupportedVerbTypes, ["__issue", "trial", "--output", "f", "--issued", "2029-1-5"]));
        Assert.Contains(bad.Errors, e => e.Contains("--issued"));
    }

    [Fact]
    public void ClassesSharingAVerbPathAreChosenByTheirRequiredOptions()
    {
        Assert.Equal("alice", Parse<UserInspectCliOptions>("user", "inspect", "alice").Username);
        Assert.True(Parse<UserInspectPrintSchemaCliOptions>("user", "inspect", "--print-schema").PrintSchema);
        Assert.True(Parse<GenerateAllKeysCliOptions>("keygen", "--all").All);
        Assert.Equal("dir", Parse<GenerateAllKeysCliOptions>("keygen", "--all", "dir").Path);
        Assert.Equal("file", Parse<GenerateSingleKeyCliOptions>("keygen", "file").KeyFile);
        Parse<ShowVersionCliOptions>("--version");
        Parse<ShowLicenseCliOptions>("--license");
        Parse<IssueProCliOptions>("__issue", "pro", "--output", "f", "--company", "C", "--email", "e", "--machines", "2");
        Assert.Equal(["user", "inspect"], Parser.Parse(ConsoleAppVerbHandler.SupportedVerbTypes, ["user", "inspect"]) is ParseFailure f ? f.VerbPath : []);
    }

    [Fact]
    public void WrongArgumentsAreInvalidArgumentsAndNameTheProblem()
    {
        var (code, _, err) = Run("user", "add", "alice", "--bogus");
        Assert.Equal((int)ExitCode.InvalidArguments, code);
        Assert.Contains("--bogus", err);

        (code, _, err) = Run("user", "add");
        Assert.Equal((int)ExitCode.InvalidArguments, code);
        Assert.Contains("Username", err);

        (code, _, err) = Run("user", "frobnicate");
        Assert.Equal((int)ExitCode.InvalidArguments, code);
        Assert.Contains("user frobnicate", err);
    }

    [Fact]
    public void NoVerbAndHelpPrintHelp()
    {
        var (code, stdout, _) = Run();
        Assert.Equal((int)ExitCode.NoVerb, code);
        Assert.Contains("user add", stdout);
        Assert.DoesNotContain("__issue", stdout);

        (code, stdout, _) = Run("user");
        Assert.Equal((int)ExitCode.NoVerb, code);
        Assert.Contains("user update", stdout);
        Assert.DoesNotContain("path list", stdout);

        (code, stdout, _) = Run("user", "add", "--help");
        Assert.Equal((int)ExitCode.NoVerb, code);
        Assert.Contains("--password-auth <", stdout);
        Assert.Contains("Add a user.", stdout);

        Assert.Contains("--lock", Run("help", "user", "update").Out);
    }

    [Fact]
    public void VersionPrintsTheAssemblyVersion()
    {
        var (code, stdout, _) = Run("--version");
        Assert.Equal(0, code);
        Assert.Equal(typeof(ConsoleAppVerbHandler).Assembly.GetName().Version!.ToString(3), stdout.Trim().Split('\n')[^1].Trim());
    }

    [Fact]
    public void ExitCodeMapperMapsExceptionsAndPrintsThem()
    {
        var text = Capture(() =>
        {
            Assert.Equal(ExitCode.NotFound, ExitCodeMapper.FromException(DomainException.New(DomainException.WithCode(new ArgumentException("no alice"), ExitCode.NotFound))));
            Assert.Equal(ExitCode.NotFound, ExitCodeMapper.FromException(DomainException.New(new KeyNotFoundException("no bob"))));
            Assert.Equal(ExitCode.InvalidArguments, ExitCodeMapper.FromException(new AggregateException(new ArgumentException("bad carol"))));
            Assert.Equal(ExitCode.InvalidArguments, ExitCodeMapper.FromException(new ArgumentNullException("x").Msg("path is required")));
            Assert.Equal(ExitCode.Error, ExitCodeMapper.FromException(new InvalidOperationException("broken")));
            Assert.Equal(ExitCode.InvalidArguments, ExitCodeMapper.FromException(DomainException.Silent(new ArgumentException("quiet dave"))));
            Assert.Equal(ExitCode.InvalidArguments, ExitCodeMapper.FromException(DomainException.WithHint(new ArgumentException("eve"), "try -f")));
        }).Err;
        foreach (var shown in new[] { "no alice", "no bob", "bad carol", "path is required", "broken", "eve", "try -f" })
            Assert.Contains(shown, text);
        Assert.DoesNotContain("quiet dave", text);
    }
}
