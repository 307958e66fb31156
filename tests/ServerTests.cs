using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Castle.Windsor;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Utilities;
using Org.BouncyCastle.Security;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.ConsoleApp;
using Rebex.SftpServer.ConsoleApp.Cli;
using Rebex.SftpServer.Security;
using Rebex.SftpServer.Users;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Security;
using Xunit;

namespace tests;

/// <summary>
/// `run` behind the licence check: a data folder with two users and an SFTP binding on a free
/// loopback port, exercised with SSH.NET.
/// </summary>
public sealed class ServerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("buru-run-").FullName;
    private readonly int _port = FreePort();
    private readonly PrivateKeyFile _bobKey = new(new MemoryStream(Encoding.ASCII.GetBytes("-----BEGIN OPENSSH PRIVATE KEY-----\n"
        + Convert.ToBase64String(OpenSshPrivateKeyUtilities.EncodePrivateKey(new Ed25519PrivateKeyParameters(new SecureRandom())), Base64FormattingOptions.InsertLineBreaks)
        + "\n-----END OPENSSH PRIVATE KEY-----\n")));

    public ServerTests() => AppDataPath.Root = _dir;

    public void Dispose()
    {
        AppDataPath.Root = null;
        Directory.Delete(_dir, true);
    }

    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private string Folder(string name) => Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;

    private void WriteConfig(string deny) => File.WriteAllText(Path.Combine(Folder("config"), "config.yaml"), $"""
        sshBindings:
          - endpoint: 127.0.0.1:{_port}
            sftp: true
        keys:
          - config/keys
        ipFiltering:
          allow: []
          deny: [{deny}]
        """);

    /// <summary>alice (password; "/" writable, "/ro" read-only), bob (Ed25519 public key), carol (both required).</summary>
    private void SetUp(ConsoleAppVerbHandler handler)
    {
        handler.HandleVerb(new GenerateSingleKeyCliOptions { KeyFile = Path.Combine(Folder("config/keys"), "ecdsa.key"), Algorithm = AsymmetricKeyAlgorithmName.ECDSA });
        File.WriteAllText(Path.Combine(Folder("ro"), "readme.txt"), "read only");
        handler.HandleVerb(new UserAddCliOptions { Username = "alice", Password = "alice-pw", RootDirectory = Folder("rw") });
        handler.HandleVerb(new PathCliOptions { Username = "alice", VirtualPath = "/ro", PhysicalPath = Folder("ro"), SetFileAccessString = "read" });
        var bobPublic = "ssh-ed25519 " + Convert.ToBase64String(((KeyHostAlgorithm)_bobKey.HostKeyAlgorithms.First()).Data);
        handler.HandleVerb(new UserAddCliOptions { Username = "bob", Keys = new[] { bobPublic }, RootDirectory = Folder("bob") });
        handler.HandleVerb(new UserAddCliOptions { Username = "carol", Password = "carol-pw", Keys = new[] { bobPublic }, RootDirectory = Folder("bob") });
    }

    private SftpClient Client(string user, string password) => new("127.0.0.1", _port, user, password);

    private static IDisposable Run(IWindsorContainer container) => (IDisposable)new ConsoleAppVerbHandler(container.Kernel).HandleVerb(new RunCliOptions())!;

    private static bool PortOpen(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    [Fact]
    public void RunServesSftpToSignedInUsersWithinTheirRights()
    {
        WriteConfig("");
        using (var container = RegistrationExtensions.Create(new AppBootstrap()))
        {
            SetUp(new ConsoleAppVerbHandler(container.Kernel));
            using (Run(container))
            {
                using (var bob = new SftpClient(new ConnectionInfo("127.0.0.1", _port, "bob", new PrivateKeyAuthenticationMethod("bob", _bobKey))))
                {
                    bob.Connect();
                    bob.WriteAllText("/key.txt", "by key");
                    Assert.Equal("by key", File.ReadAllText(Path.Combine(_dir, "bob", "key.txt")));
                }

                using (var alice = Client("alice", "alice-pw"))
                {
                    alice.Connect();
                    Assert.Contains(alice.ListDirectory("/"), f => f.Name == "ro" && f.IsDirectory);

                    var data = RandomNumberGenerator.GetBytes(200_000);
                    alice.UploadFile(new MemoryStream(data), "/up.bin");
                    var back = new MemoryStream();
                    alice.DownloadFile("/up.bin", back);
                    Assert.Equal(data, back.ToArray());

                    alice.RenameFile("/up.bin", "/moved.bin");
                    Assert.True(File.Exists(Path.Combine(_dir, "rw", "moved.bin")));
                    alice.DeleteFile("/moved.bin");
                    Assert.Empty(Directory.GetFiles(Path.Combine(_dir, "rw")));

                    Assert.Equal("read only", alice.ReadAllText("/ro/readme.txt"));
                    Assert.Throws<SftpPermissionDeniedException>(() => alice.UploadFile(new MemoryStream(data), "/ro/up.bin"));
                    Assert.Throws<SftpPermissionDeniedException>(() => alice.DeleteFile("/ro/readme.txt"));
                    Assert.False(File.Exists(Path.Combine(_dir, "ro", "up.bin")));
                }

                // A user requiring password and key signs in only with both.
                Assert.Throws<SshAuthenticationException>(() => Client("carol", "carol-pw").Connect());
                using (var carol = new SftpClient(new ConnectionInfo("127.0.0.1", _port, "carol",
                           new PrivateKeyAuthenticationMethod("carol", _bobKey), new PasswordAuthenticationMethod("carol", "carol-pw"))))
                {
                    carol.Connect();
                    Assert.Contains(carol.ListDirectory("/"), f => f.Name == "key.txt");
                }

                Assert.Throws<SshAuthenticationException>(() => Client("alice", "wrong").Connect());
                Assert.Throws<SshAuthenticationException>(() => Client("nobody", "alice-pw").Connect());
                container.Resolve<IUserLockoutService>().Lock("alice", null);
                Assert.Throws<SshAuthenticationException>(() => Client("alice", "alice-pw").Connect());
                Assert.True(PortOpen(_port));
            }

            Assert.False(PortOpen(_port));
        }

        // The same data folder with the client's address denied: the connection is refused before any sign-in.
        WriteConfig("127.0.0.1/32");
        using (var container = RegistrationExtensions.Create(new AppBootstrap()))
        using (Run(container))
            Assert.IsNotType<SshAuthenticationException>(Assert.ThrowsAny<Exception>(() => Client("bob", "x").Connect()));
    }
}
