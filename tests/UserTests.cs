using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Castle.Windsor;
using Newtonsoft.Json.Linq;
using Rebex.SftpServer;
using Rebex.SftpServer.Cli;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.ConsoleApp;
using Rebex.SftpServer.ConsoleApp.Cli;
using Rebex.SftpServer.ConsoleApp.Filezilla;
using Rebex.SftpServer.Users;
using Rebex.SftpServer.Util.Console;
using Xunit;

namespace tests;

public sealed class UserTests : IDisposable
{
    private const string BobKey = "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAICkpVRKSuWfvTcyp4Cmv0sCqTjNHOYr+basSvbH9pu7e bob@laptop";
    private const string BobFingerprint = "wyJDUVZHQwI5NF05C0v3FCuUsIP+5gVJFXV9OdhfttE";
    private const string AliceKey = "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIH2b8TJUooW8Uyyobdd7YFiXSSBkj17bR5TvzZqQxSqt alice@pc";
    private const string AliceFingerprint = "3rytvUxMM91qdRKnycep9+jMY+YjE2bTN25YrLbcAOg";

    private readonly string _dir = Directory.CreateTempSubdirectory("buru-users-").FullName;
    private readonly WindsorContainer _container;
    private readonly ConsoleAppVerbHandler _handler;

    public UserTests()
    {
        AppDataPath.Root = _dir;
        _container = RegistrationExtensions.Create(new AppBootstrap());
        _handler = new ConsoleAppVerbHandler(_container.Kernel);
    }

    public void Dispose()
    {
        _container.Dispose();
        AppDataPath.Root = null;
        Output.Reset();
        Directory.Delete(_dir, true);
    }

    private string Dir(string name) => Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;

    private string Run(VerbOptionsBase options, string input = "")
    {
        var (savedOut, savedErr, savedIn) = (Console.Out, Console.Error, Console.In);
        var output = new StringWriter();
        Console.SetOut(output);
        Console.SetError(output);
        Console.SetIn(new StringReader(input));
        try
        {
            Assert.Null(_handler.HandleVerb(options));
        }
        finally
        {
            Console.SetOut(savedOut);
            Console.SetError(savedErr);
            Console.SetIn(savedIn);
        }

        return output.ToString();
    }

    private (ExitCode Code, string Message) Fails(VerbOptionsBase options)
    {
        var e = Assert.ThrowsAny<Exception>(() => Run(options));
        return (ExitCodeMapper.CodeOf(e), e.Message);
    }

    private UserData? Get(string name) => _container.Resolve<IUserManager>().TryGetUserData(name, out var user) ? user : null;

    private void AddAliceAndBob()
    {
        Run(new UserAddCliOptions { Username = "alice", Password = "s3cret", RootDirectory = Dir("alice") });
        Run(new UserAddCliOptions { Username = "bob", Keys = [BobKey] });
    }

    [Fact]
    public void UserAddStoresPasswordRootAndKeysAndListShowsThem()
    {
        AddAliceAndBob();
        var alice = Get("alice")!;
        Assert.True(alice.Password!.Verify("s3cret") && !alice.Password.Verify("other"));
        Assert.Equal((AuthenticationMode.Required, AuthenticationMode.None), (alice.PasswordAuth, alice.KeyAuth));
        Assert.Equal(("/", Dir("alice"), FileAccessRights.All), (alice.UserDirs[0].VirtualPath, alice.UserDirs[0].PhysicalPath, alice.UserDirs[0].FileAccess));
        var bob = Get("bob")!;
        Assert.Equal((AuthenticationMode.None, AuthenticationMode.Required), (bob.PasswordAuth, bob.KeyAuth));
        Assert.Equal(("ssh-ed25519", 256, BobFingerprint, "bob@laptop"), (bob.AuthorizedKeys[0].Algorithm, bob.AuthorizedKeys[0].BitLength, bob.AuthorizedKeys[0].fingerprint(false), bob.AuthorizedKeys[0].Comment));

        Assert.Equal(["alice", "bob"], Run(new UserListCliOptions()).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        Assert.Contains("alice  / => " + Dir("alice"), Run(new UserListCliOptions { Verbose = true }));
        Assert.Contains("already exists", Fails(new UserAddCliOptions { Username = "alice" }).Message);
    }

    [Fact]
    public void UserAddRefusesClashingOptionsAndTakesPasswordHashes()
    {
        var both = Fails(new UserAddCliOptions { Username = "carol", Password = "a", PasswordHash = "salt-first,00,00" });
        Assert.Equal((ExitCode.InvalidArguments, "Cannot set --password and --password-hash"), both);
        Assert.Equal(ExitCode.InvalidArguments, Fails(new UserAddCliOptions { Username = "carol", ReadOnly = true }).Code);
        Assert.Equal(ExitCode.InvalidArguments, Fails(new UserAddCliOptions { Username = "carol", RootDirectory = Dir("c"), ReadOnly = true, SetFileAccessString = "read" }).Code);
        Assert.Contains("does not match to any known", Fails(new UserAddCliOptions { Username = "carol", PasswordHash = "salt-first,00,00" }).Message);
        Assert.Contains("not a hex string", Fails(new UserAddCliOptions { Username = "carol", PasswordHash = "password-first,0x0,00" }).Message);
        Assert.Null(Get("carol"));

        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("pw" + "NaCl")));
        // A hash backs an explicit --password-auth as --password does.
        Run(new UserAddCliOptions { Username = "carol", PasswordHash = "password-first,0x" + hash + "," + Convert.ToHexString(Encoding.UTF8.GetBytes("NaCl")), PasswordAuth = AuthenticationMode.Required });
        Assert.True(Get("carol")!.Password!.Verify("pw"));
        Assert.Equal(HashingAlgorithmId.SHA256, Get("carol")!.Password!.Algorithm);
        Run(new UserAddCliOptions { Username = "dave", RootDirectory = Dir("d"), ReadOnly = true });
        Assert.Equal(FileAccessRights.Read, Get("dave")!.UserDirs[0].FileAccess);
    }

    [Fact]
    public void UserInspectPrintsJsonQueriesItAndKnowsMissingUsers()
    {
        AddAliceAndBob();
        var json = JObject.Parse(Run(new UserInspectCliOptions { Username = "alice" }));
        Assert.Equal("alice", (string?)json["username"]);
        Assert.Equal("required", (string?)json["auth"]![0]!["enabled"]);
        Assert.Equal("SHA512", (string?)json["auth"]![0]!["hashAlgorithm"]);
        Assert.Equal(15, (int)json["paths"]![0]!["access"]!);
        Assert.Equal(JTokenType.Null, json["loginStatus"]!["lockout"]!.Type);

        var keys = JArray.Parse(Run(new UserInspectCliOptions { Username = "bob", Query = "auth[?type=='publicKey'].keys[].fingerprint" }));
        Assert.Equal("SHA256:" + BobFingerprint, (string?)keys[0]);
        Assert.Equal(ExitCode.Error, Fails(new UserInspectCliOptions { Username = "bob", Query = "auth[" }).Code);
        Assert.Equal(ExitCode.NotFound, Fails(new UserInspectCliOptions { Username = "nobody" }).Code);

        var schema = JObject.Parse(Run(new UserInspectPrintSchemaCliOptions { PrintSchema = true }));
        Assert.Equal(json.Properties().Select(p => p.Name).Order(), ((JObject)schema["properties"]!).Properties().Select(p => p.Name).Order());
    }

    [Fact]
    public void UserUpdateLocksAndUnlockFrees()
    {
        AddAliceAndBob();
        Run(new UserUpdateCliOptions { Username = "alice", Note = "x", LockFor = "" });
        Assert.Equal("x", Get("alice")!.Description);
        Assert.Contains("L  alice", Run(new UserListCliOptions { Verbose = true }));
        Assert.Contains("was already locked", Run(new UserUpdateCliOptions { Username = "alice", LockFor = "2h" }));

        Assert.Contains("is now unlocked", Run(new UserUnlockCliOptions { Username = "alice" }));
        Assert.False(_container.Resolve<IUserLockoutService>().IsLocked("alice"));
        Run(new UserUpdateCliOptions { Username = "alice", LockFor = "2h" });
        var until = (string?)JObject.Parse(Run(new UserInspectCliOptions { Username = "alice" }))["loginStatus"]!["lockout"]!["until"];
        Assert.InRange(DateTime.Parse(until!) - DateTime.Now, TimeSpan.FromMinutes(119), TimeSpan.FromMinutes(121));
        Assert.Contains("Invalid time span", Fails(new UserUpdateCliOptions { Username = "bob", LockFor = "soon" }).Message);
        Assert.Equal(ExitCode.NotFound, Fails(new UserUpdateCliOptions { Username = "nobody", Note = "x" }).Code);
    }

    [Fact]
    public void UserKeyAddAndDeleteChangeKeys()
    {
        AddAliceAndBob();
        Run(new UserKeyAddCliOptions { Username = "alice", Key = AliceKey });
        Assert.Contains("already registered", Run(new UserKeyAddCliOptions { Username = "alice", Key = AliceKey }));
        Assert.Equal(AliceFingerprint, Get("alice")!.AuthorizedKeys.Single().fingerprint(false));
        Assert.Contains("Could not parse", Fails(new UserKeyAddCliOptions { Username = "alice", Key = "ssh-ed25519 AAAA" }).Message);

        Assert.Equal(ExitCode.InvalidArguments, Fails(new UserKeyDeleteCliOptions()).Code);
        Run(new UserKeyDeleteCliOptions { Username = "alice", Fingerprint = "SHA256:" + AliceFingerprint });
        Assert.Empty(Get("alice")!.AuthorizedKeys);
        Assert.Single(Get("bob")!.AuthorizedKeys);
        Assert.Contains("No keys found", Run(new UserKeyDeleteCliOptions { Username = "alice", Fingerprint = AliceFingerprint }));
    }

    [Fact]
    public void UserDeleteRemovesTheUser()
    {
        AddAliceAndBob();
        Assert.Contains("Removed user bob", Run(new UserDeleteCliOptions { Username = "bob" }));
        Assert.Null(Get("bob"));
        Assert.Contains("was not found", Run(new UserDeleteCliOptions { Username = "bob" }));
    }

    [Fact]
    public void PathVerbsAddUpdateListAndDeleteMappings()
    {
        AddAliceAndBob();
        var data = Dir("data");
        Run(new PathCliOptions { Username = "alice", VirtualPath = "data", PhysicalPath = data, SetFileAccessString = "read,write" });
        Assert.Equal(FileAccessRights.Read | FileAccessRights.Write, Get("alice")!.UserDirs.Single(p => p.VirtualPath == "/data").FileAccess);
        Assert.Contains("already exists", Fails(new PathCliOptions { Username = "alice", VirtualPath = "/data", PhysicalPath = Dir("other") }).Message);
        Run(new PathCliOptions { Username = "alice", VirtualPath = "/data", PhysicalPath = Dir("other"), Force = true });
        Assert.Equal((Dir("other"), FileAccessRights.All), Get("alice")!.UserDirs.Where(p => p.VirtualPath == "/data").Select(p => (p.PhysicalPath, p.FileAccess)).Single());
        Run(new PathCliOptions { Username = "alice", VirtualPath = "/data", SetFileAccessString = "read,delete" });

        Run(new PathCliOptions { Username = "bob", VirtualPath = "/", PhysicalPath = Dir("bob") });
        Assert.Contains("bob:", Run(new PathListCliOptions()));
        Assert.DoesNotContain("bob:", Run(new PathListCliOptions { Username = "alice" }));
        var csv = Run(new PathListCliOptions { Format = PahListOutputFormat.Csv, Username = "alice" }).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(["username,virtual,physical,access,accessAttrs", $"alice,/,{Dir("alice")},15,all", $"alice,/data,{Dir("other")},9,\"read,delete\""], csv);

        Assert.Contains("was removed", Run(new PathDeleteCliOptions { Username = "alice", VirtualPath = "/data" }));
        Assert.Contains("was not found", Run(new PathDeleteCliOptions { Username = "alice", VirtualPath = "/data" }));
        Assert.Equal(ExitCode.NotFound, Fails(new PathListCliOptions { Username = "nobody" }).Code);
        Assert.Equal(ExitCode.NotFound, Fails(new PathDeleteCliOptions { Username = "nobody" }).Code);
    }

    [Theory]
    [InlineData(" Write , READ", FileAccessRights.Read | FileAccessRights.Write, "read,write")]
    [InlineData("read,write,create,delete", FileAccessRights.All, "all")]
    [InlineData("ALL", FileAccessRights.All, "all")]
    [InlineData("none", FileAccessRights.None, "none")]
    public void AccessStringsParseAndPrintInOneFormat(string text, FileAccessRights rights, string printed)
    {
        Assert.Equal(rights, PathMapping.ToFileAccessRights(text));
        Assert.Equal(printed, PathMapping.SerializeFileAccessRights(rights));
        Assert.Equal(rights, PathMapping.ToFileAccessRights(printed));
    }

    [Theory]
    [InlineData("rw")]
    [InlineData("read,read")]
    public void BadAccessStringsAreRefused(string text)
    {
        Assert.Throws<ArgumentException>(() => PathMapping.ToFileAccessRights(text));
    }

    private static XElement Option(string name, string value) => new("Option", new XAttribute("Name", name), value);

    private static XElement Permission(string dir, string[] flags, params string[] aliases) =>
        new("Permission", new XAttribute("Dir", dir), flags.Select(f => Option(f, "1")), new XElement("Aliases", aliases.Select(a => new XElement("Alias", a))));

    private static XElement FzUser(string name, bool enabled, string password, string? group, params XElement[] permissions) =>
        new("User", new XAttribute("Name", name), Option("Enabled", enabled ? "1" : "0"), Option("Pass", password), Option("Salt", "s@lt"),
            Option("Group", group ?? ""), new XElement("Permissions", permissions));

    private static string Sha512(string password) => Convert.ToHexString(SHA512.HashData(Encoding.ASCII.GetBytes(password + "s@lt")));

    private static XDocument FzConfig(params XElement[] users) => new(new XElement("FileZillaServer",
        new XElement("Groups", new XElement("Group", new XAttribute("Name", "staff"),
            new XElement("Permissions", Permission(@"/srv/home/:u", ["FileRead", "DirList", "FileWrite"], "/home", "/:u")))),
        new XElement("Users", users)));

    [Fact]
    public void FilezillaUsersConvertWithGroupPathsAndApproximateRights()
    {
        var users = FilezillaUser.ReadUsers(FzConfig(
            FzUser("eve", true, Sha512("pw"), "staff", Permission("/srv/eve", ["FileRead", "FileDelete", "DirDelete"], "/home")),
            FzUser("mal", true, "md5ish", null)));
        var eve = users[0].ToUser();
        Assert.Equal([("/home", "/srv/eve", FileAccessRights.Read | FileAccessRights.Delete), ("/eve", "/srv/home/eve", FileAccessRights.Read | FileAccessRights.Write | FileAccessRights.Create)],
            eve.Paths.Select(p => (p.VirtualPath, p.PhysicalPath, p.FileAccess)));
        Assert.True(eve.Password!.Verify("pw"));
        Assert.Equal("staff", users[0].Group!.Name);
        Assert.Null(users[1].Group);
        Assert.Throws<NotSupportedException>(() => users[1].ToUser());
        Assert.Equal(new[] { "/" }, FilezillaPermission.FromElement(Permission("/x", [])).Aliases);
    }

    [Fact]
    public void FilezillaImportAddsEligibleUsersOnYesOnly()
    {
        AddAliceAndBob();
        var file = Path.Combine(_dir, "FileZilla Server.xml");
        FzConfig(
            FzUser("eve", true, Sha512("pw"), "staff"),
            FzUser("trudy", false, Sha512("pw"), null),
            FzUser("alice", true, Sha512("other"), null)).Save(file);

        Run(new FilezillaUserImportCliOptions { ConfigPath = _dir }, "n\n");
        Assert.Null(Get("eve"));
        Run(new FilezillaUserImportCliOptions { ConfigPath = file }, "y\n");
        Assert.True(Get("eve")!.Password!.Verify("pw") && !Get("eve")!.Password!.Verify("other") && Get("eve")!.CanLogInWithPassword);
        Assert.Equal(["/home", "/eve"], Get("eve")!.UserDirs.Select(p => p.VirtualPath));
        Assert.Null(Get("trudy"));
        Assert.True(Get("alice")!.Password!.Verify("s3cret"));

        Assert.Contains("FileZilla configuration file cannot be found at", Fails(new FilezillaUserImportCliOptions { ConfigPath = Dir("empty") }).Message);
        FzConfig(FzUser("zed", true, "abc", null)).Save(file);
        Assert.Throws<NotSupportedException>(() => Run(new FilezillaUserImportCliOptions { ConfigPath = file }, "y\n"));
        Assert.Null(Get("zed"));
    }
}
