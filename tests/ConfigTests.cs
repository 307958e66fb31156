using Rebex.SftpServer.Config;
using Xunit;
using YamlDotNet.Core;

namespace tests;

public sealed class ConfigTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("buru-cfg-").FullName;

    public ConfigTests()
    {
        AppDataPath.Root = _dir;
        Rebex.SftpServer.Util.Console.Output.Reset();
    }

    public void Dispose()
    {
        AppDataPath.Root = null;
        Directory.Delete(_dir, true);
    }

    private static string Capture(Action action)
    {
        var (stdout, stderr) = CliTests.Capture(action);
        return stdout + stderr;
    }

    private static (int Code, string Output) Run(params string[] args)
    {
        var (code, stdout, stderr) = CliTests.Run(args);
        return (code, stdout + stderr);
    }

    [Fact]
    public void FirstRunSetsUpOnceAndInitRunsTheChecksAgain()
    {
        using (var users = new Rebex.SftpServer.UserDatabase(AppDataPath.UserDatabasePath))
            users.Users.Insert(new Rebex.SftpServer.Users.UserData("bad name"));

        var first = Run("user", "list");
        Assert.Equal(0, first.Code);
        Assert.Contains("Creating initial server configuration file", first.Output);
        Assert.Contains("Creating initial SSH aliases file", first.Output);
        Assert.Contains("Checking config.yaml", first.Output);
        Assert.Contains("[WARN] Checking license", first.Output);
        Assert.Contains("[WARN] Checking users.ldb", first.Output);
        Assert.Contains("Username 'bad name' contains whitespace", first.Output);
        Assert.True(File.Exists(AppDataPath.ConfigPath));
        Assert.True(File.Exists(AppDataPath.AliasesPath));
        Assert.True(File.Exists(AppDataPath.WebConfigPath));
        Assert.NotEmpty(Directory.GetFiles(AppDataPath.KeysFolder));

        var second = Run("user", "list");
        Assert.Equal(0, second.Code);
        Assert.DoesNotContain("Checking config.yaml", second.Output);

        Assert.Equal(0, Run("init").Code);
        var config = File.ReadAllText(AppDataPath.ConfigPath);
        File.WriteAllText(AppDataPath.ConfigPath, config + "\nbogus: 1\n");
        var broken = Run("user", "list");
        Assert.NotEqual(0, broken.Code);
        Assert.Contains($"Unsupported configuration key 'bogus' on line {config.Split('\n').Length + 1}", broken.Output);

        File.WriteAllText(AppDataPath.ConfigPath, config + "# kept\n");
        var again = Run("user", "list");
        Assert.Equal(0, again.Code);
        Assert.Contains("Checking config.yaml", again.Output);
        Assert.DoesNotContain("Creating initial", again.Output);
        Assert.EndsWith("# kept\n", File.ReadAllText(AppDataPath.ConfigPath));
        Assert.DoesNotContain("Checking config.yaml", Run("user", "list").Output);
    }

    [Fact]
    public void CommandsNameTheLineAndCauseOfAnEditedConfig()
    {
        Assert.Equal(0, Run("user", "list").Code);
        var lines = File.ReadAllText(AppDataPath.ConfigPath).Split('\n').Length;
        File.AppendAllText(AppDataPath.ConfigPath, "\nbogus: 1\n");
        var run = Run("run");
        Assert.Equal(1, run.Code);
        Assert.Contains($"Unsupported configuration key 'bogus' on line {lines + 1}", run.Output);
    }

    [Theory]
    [InlineData("ssh:\n  bogus: 1", "Unsupported configuration key 'bogus' on line 2")]
    [InlineData("sshShell:\n  type: Bogus", "Invalid value on line 2: 'Bogus' is not a valid value")]
    [InlineData("keys: 5", "Invalid value on line 1.")]
    [InlineData("ssh:\n  timeout: soon", "Invalid value format on line 2: String 'soon'")]
    [InlineData("ssh:\n  rekeyDataThreshold: 99999999999999999999", "Invalid value format on line 2: Value was either too large")]
    [InlineData("sshBindings: [[1]]", "No node deserializer was able to deserialize")]
    public void ConfigCheckNamesTheLineAndCause(string yaml, string expected)
    {
        AppDataPath.CreateFolders();
        File.WriteAllText(AppDataPath.ConfigPath, yaml);
        var output = Capture(() => Assert.Throws<YamlException>(Rebex.Sftp.Program.CheckConfig));
        Assert.Contains(expected, output);
        Assert.Contains("[FAIL] Checking config.yaml", output);
    }

    [Fact]
    public void IPFilteringDenyWinsAndEmptyAllowAllowsTheRest()
    {
        var filter = KeyValueBasedConfig.Parse("ipFiltering:\n  allow: [10.0.0.0/8]\n  deny: [10.1.0.0/16]", true).IPFiltering;
        Assert.True(filter.Check(System.Net.IPAddress.Parse("::ffff:10.2.3.4")));
        Assert.False(filter.Check(System.Net.IPAddress.Parse("10.1.2.3")));
        Assert.False(filter.Check(System.Net.IPAddress.Parse("192.168.1.1")));
        Assert.True(KeyValueBasedConfig.Parse("ipFiltering:\n  deny: [1.2.3.4]", true).IPFiltering.Check(System.Net.IPAddress.Loopback));
    }
}
