using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Castle.Windsor;
using Rebex.BuruSftp;
using Rebex.SftpServer;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.ConsoleApp;
using Rebex.SftpServer.ConsoleApp.Cli;
using Rebex.SftpServer.Security;
using Rebex.SftpServer.Terminal;
using Renci.SshNet;
using Xunit;

#pragma warning disable SYSLIB0014 // FtpWebRequest is the framework's own FTP client.

namespace tests;

/// <summary>SSH exec aliases and shells, and FTP listeners, behind `run` on loopback ports.</summary>
public sealed class ExecFtpTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("buru-exec-").FullName;
    private readonly int _port = ServerTests.FreePort();

    public ExecFtpTests() => AppDataPath.Root = _dir;

    public void Dispose()
    {
        AppDataPath.Root = null;
        Directory.Delete(_dir, true);
    }

    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;

    private static IDisposable Run(IWindsorContainer container) => (IDisposable)new ConsoleAppVerbHandler(container.Kernel).HandleVerb(new RunCliOptions())!;

    [Fact]
    public void AliasesMapClientArgumentsIntoTheirCommands()
    {
        var executor = new RemoteCommandExecutor(new Dictionary<string, string> { ["hello"] = "echo \"$1\" from alias" });
        Assert.True(executor.TryMapCommand(["hello", "a b"], out var command));
        Assert.Equal("echo 'a b' from alias", command);
        Assert.False(executor.TryMapCommand(["other"], out _));
        Assert.True(new RemoteCommandExecutor(new Dictionary<string, string> { ["*"] = "run $0" }).TryMapCommand(["other"], out command));
        Assert.Equal("run other", command);

        string[] args = ["cmd", "x", "it's"];
        Assert.Equal("x it's|x 'it'\\''s'|'x it'\\''s'|x|", OsTools.ApplyArguments("$@|\"$@\"|\"$*\"|\"$1\"|\"$7\"", args));
        Assert.Equal("$1 \\n \"$ \"q\" $x cmd it's $", OsTools.ApplyArguments("\\$1 \\n \\\"$ \"q\" $x $0 $2 $", args));
    }

    [Fact]
    public void ExecRunsAliasesAndTerminalUsersGetTheirShell()
    {
        var home = Folder("home");
        File.WriteAllText(Path.Combine(Folder("config"), "aliases"), "hello=echo \"$1\" from alias\nfail=echo err >&2; exit 7\n");
        File.WriteAllText(Path.Combine(_dir, "config", "config.yaml"), $"""
            sshBindings:
              - endpoint: 127.0.0.1:{_port}
                shell: true
            keys:
              - config/keys
            sshShell:
              type: None
              allowSystemAccount: true
              aliases: true
              aliasesFile: config/aliases
            """);
        using var container = RegistrationExtensions.Create(new AppBootstrap());
        var handler = new ConsoleAppVerbHandler(container.Kernel);
        handler.HandleVerb(new GenerateSingleKeyCliOptions { KeyFile = Path.Combine(Folder("config/keys"), "ecdsa.key"), Algorithm = AsymmetricKeyAlgorithmName.ECDSA });
        handler.HandleVerb(new UserAddCliOptions { Username = "alice", Password = "pw", RootDirectory = Folder("alice"), ShellType = ShellType.Terminal, ShellHomeDirectory = home });
        handler.HandleVerb(new UserAddCliOptions { Username = "bob", Password = "pw", RootDirectory = Folder("bob") });

        using (Run(container))
        {
            using (var bob = new SshClient("127.0.0.1", _port, "bob", "pw"))
            {
                bob.Connect();
                var hello = bob.RunCommand("hello \"a b\"");
                Assert.Equal(("a b from alias\n", 0), (hello.Result, hello.ExitStatus));
                var fail = bob.RunCommand("fail");
                Assert.Equal(("err\n", 7), (fail.Error, fail.ExitStatus));
                Assert.Null(bob.RunCommand("date").ExitStatus);
            }

            using var alice = new SshClient("127.0.0.1", _port, "alice", "pw");
            alice.Connect();
            var exec = alice.RunCommand("pwd; exit 3");
            Assert.Equal((home + "\n", 3), (exec.Result, exec.ExitStatus));
            using var shell = alice.CreateShellStream("xterm", 80, 24, 0, 0, 1024);
            shell.WriteLine("echo in $PWD; exit");
            Assert.NotNull(shell.Expect("in " + home, TimeSpan.FromSeconds(10)));
            while (shell.Read(new byte[1024], 0, 1024) > 0) { } // the shell's exit closes the channel
        }
    }

    [Fact]
    public void BuiltInShellListsOnlyFoldersTheUserMayRead()
    {
        File.WriteAllText(Path.Combine(Folder("config"), "config.yaml"), $"""
            sshBindings:
              - endpoint: 127.0.0.1:{_port}
                shell: true
            keys:
              - config/keys
            sshShell:
              type: Server
            """);
        File.WriteAllText(Path.Combine(Folder("drop"), "secret.txt"), "");
        using var container = RegistrationExtensions.Create(new AppBootstrap());
        var handler = new ConsoleAppVerbHandler(container.Kernel);
        handler.HandleVerb(new GenerateSingleKeyCliOptions { KeyFile = Path.Combine(Folder("config/keys"), "ecdsa.key"), Algorithm = AsymmetricKeyAlgorithmName.ECDSA });
        handler.HandleVerb(new UserAddCliOptions { Username = "bob", Password = "pw", RootDirectory = Folder("bob") });
        handler.HandleVerb(new PathCliOptions { Username = "bob", VirtualPath = "/drop", PhysicalPath = Folder("drop"), SetFileAccessString = "create" });

        using (Run(container))
        {
            using var bob = new SshClient("127.0.0.1", _port, "bob", "pw");
            bob.Connect();
            var listed = bob.RunCommand("ls /");
            Assert.Equal(("drop/\n", 0), (listed.Result, listed.ExitStatus));
            var refused = bob.RunCommand("ls /drop");
            Assert.Equal(("ls: /drop: No such directory\n", 1), (refused.Result, refused.ExitStatus));
        }
    }

    [Fact]
    public void FtpListenersServeFtpUsersWithinTheirRights()
    {
        var ftpPort = ServerTests.FreePort();
        void WriteConfig(params int[] ports) => File.WriteAllText(Path.Combine(Folder("config"), "config.yaml"), $"""
            keys:
              - config/keys
            ftp:
              listeners:
            {string.Concat(ports.Select(p => $"    - endpoint: 127.0.0.1:{p}\n      mode: Plain\n"))}
            """);
        WriteConfig(ftpPort);
        File.WriteAllText(Path.Combine(Folder("ro"), "readme.txt"), "read only");
        using (var container = RegistrationExtensions.Create(new AppBootstrap()))
        {
            var handler = new ConsoleAppVerbHandler(container.Kernel);
            handler.HandleVerb(new GenerateSingleKeyCliOptions { KeyFile = Path.Combine(Folder("config/keys"), "ecdsa.key"), Algorithm = AsymmetricKeyAlgorithmName.ECDSA });
            handler.HandleVerb(new UserAddCliOptions { Username = "alice", Password = "pw", RootDirectory = Folder("rw"), FtpEnabled = OptionsBooleanValue.True });
            handler.HandleVerb(new PathCliOptions { Username = "alice", VirtualPath = "/ro", PhysicalPath = Folder("ro"), SetFileAccessString = "read" });
            handler.HandleVerb(new UserAddCliOptions { Username = "carol", Password = "pw", RootDirectory = Folder("rw"), FtpEnabled = OptionsBooleanValue.False });

            using (Run(container))
            {
                var url = $"ftp://127.0.0.1:{ftpPort}";
                Assert.Contains("ro", Ftp(url + "/", "alice", WebRequestMethods.Ftp.ListDirectory).Split("\r\n"));
                Assert.Equal("read only", Ftp(url + "/ro/readme.txt", "alice", WebRequestMethods.Ftp.DownloadFile));
                Ftp(url + "/up.txt", "alice", WebRequestMethods.Ftp.UploadFile, "uploaded");
                Assert.Equal("uploaded", File.ReadAllText(Path.Combine(_dir, "rw", "up.txt")));
                Assert.Equal(FtpStatusCode.ActionNotTakenFileUnavailable, Refused(() => Ftp(url + "/ro/up.txt", "alice", WebRequestMethods.Ftp.UploadFile, "x")));
                Assert.False(File.Exists(Path.Combine(_dir, "ro", "up.txt")));
                Assert.Equal(FtpStatusCode.NotLoggedIn, Refused(() => Ftp(url + "/", "carol", WebRequestMethods.Ftp.ListDirectory)));
            }
        }

        // Two listeners resolving to one endpoint: the start fails before any port is opened.
        WriteConfig(ftpPort, ServerTests.FreePort(), ftpPort);
        using (var container = RegistrationExtensions.Create(new AppBootstrap()))
            Assert.IsType<DomainException>(Assert.ThrowsAny<AggregateException>(() => Run(container)).InnerException);
        Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, ftpPort));
    }

    [Fact]
    public void FtpOverExplicitTlsServesWithTheCertgenCertificate()
    {
        var (ftpPort, certificate) = (ServerTests.FreePort(), Path.Combine(Folder("config"), "ftp.pem"));
        File.WriteAllText(Path.Combine(_dir, "config", "config.yaml"), $"""
            keys:
              - config/keys
            ftp:
              listeners:
                - endpoint: 127.0.0.1:{ftpPort}
                  mode: ExplicitTls
                  certificate: config/ftp.pem
            """);
        File.WriteAllText(Path.Combine(Folder("rw"), "hello.txt"), "hi");
        using var container = RegistrationExtensions.Create(new AppBootstrap());
        var handler = new ConsoleAppVerbHandler(container.Kernel);
        handler.HandleVerb(new GenerateSingleKeyCliOptions { KeyFile = Path.Combine(Folder("config/keys"), "ecdsa.key"), Algorithm = AsymmetricKeyAlgorithmName.ECDSA });
        handler.HandleVerb(new CertGenCliOptions { CertFile = certificate, Subject = "127.0.0.1" });
        handler.HandleVerb(new UserAddCliOptions { Username = "alice", Password = "pw", RootDirectory = Folder("rw"), FtpEnabled = OptionsBooleanValue.True });

        // FtpWebRequest garbles TLS data connections off Windows; Python's client trusts only the certificate certgen wrote.
        using (Run(container))
        using (var client = Process.Start(new ProcessStartInfo("python3", ["-c", """
            import ftplib, ssl, sys
            tls = ssl.create_default_context(cafile=sys.argv[1]); tls.check_hostname = False
            ftp = ftplib.FTP_TLS(context=tls); ftp.connect("127.0.0.1", int(sys.argv[2])); ftp.login("alice", "pw"); ftp.prot_p()
            print(ftp.nlst())
            """, certificate, ftpPort.ToString()]) { RedirectStandardOutput = true })!)
            Assert.Contains("'hello.txt'", client.StandardOutput.ReadToEnd());
    }

    private static string Ftp(string url, string user, string method, string? upload = null)
    {
        var request = (FtpWebRequest)WebRequest.Create(url);
        request.Method = method;
        request.Credentials = new NetworkCredential(user, "pw");
        if (upload != null)
            using (var stream = request.GetRequestStream())
                stream.Write(Encoding.UTF8.GetBytes(upload));
        using var response = request.GetResponse();
        return new StreamReader(response.GetResponseStream()).ReadToEnd();
    }

    private static FtpStatusCode Refused(Action action) =>
        ((FtpWebResponse)Assert.Throws<WebException>(action).Response!).StatusCode;
}
