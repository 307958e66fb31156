using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Rebex.BuruSftp;
using Rebex.SftpServer;
using Rebex.SftpServer.Cli;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.ConsoleApp;
using Rebex.SftpServer.ConsoleApp.Cli;
using Rebex.SftpServer.Licensing;
using Rebex.SftpServer.Security;
using Rebex.SftpServer.State;
using Rebex.SftpServer.Util.Console;
using Xunit;
using Curve = Rebex.SftpServer.ConsoleApp.Cli.GenerateSingleKeyCliOptions.EcdsaCurve;

namespace tests;

public sealed class LicenseKeyTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("buru-lic-").FullName;
    private readonly Action<ExitCode> _exit = ProgramExitHandler.Exit;

    public LicenseKeyTests()
    {
        AppDataPath.Root = _dir;
        ProgramExitHandler.Exit = _ => { };
    }

    public void Dispose()
    {
        ProgramExitHandler.Exit = _exit;
        AppDataPath.Root = null;
        Directory.Delete(_dir, true);
    }

    private string P(string name) => Path.Combine(_dir, name);

    private static string Verb(VerbOptionsBase options)
    {
        var handler = new ConsoleAppVerbHandler(RegistrationExtensions.Create(new AppBootstrap()).Kernel);
        var output = Console.Out;
        var captured = new StringWriter();
        Console.SetOut(captured);
        try
        {
            handler.HandleVerb(options);
        }
        finally
        {
            Console.SetOut(output);
        }
        return captured.ToString();
    }

    private static Exception Refused(VerbOptionsBase options) => Assert.ThrowsAny<Exception>(() => Verb(options));

    private static string Run(string file, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    [Fact]
    public void ShowLicensePrintsEulaAndUnlicensed()
    {
        var output = Verb(new ShowLicenseCliOptions { ShowLicense = true });
        Assert.Contains("END USER LICENSE AGREEMENT", output);
        Assert.Contains("This product is unlicensed", output);
    }

    [Fact]
    public void LicenseCheckRefusesMissingForeignAndUnsignedLicences()
    {
        var check = new LicenseCheckCliOptions { InstallationPath = _dir };
        Assert.Equal(ExitCode.UnlicensedError, ExitCodeMapper.CodeOf(Refused(check)));

        Verb(new GenerateSingleKeyCliOptions { KeyFile = P("master.key") });
        var licence = AppDataPath.GetPathToPlainLicenseInfo(_dir);
        Verb(new IssueTrialCliOptions { MasterKeyFile = P("master.key"), Output = licence });
        var text = File.ReadAllText(licence);
        foreach (var content in new[] { text, "Edition: Pro\n" })
        {
            File.WriteAllText(licence, content);
            Assert.Equal(ExitCode.UnlicensedError, ExitCodeMapper.CodeOf(Refused(check)));
            var result = LicenseLoader.Import(licence, EnvironmentInfo.MachineName, DateTime.UtcNow);
            Assert.False(result.IsValid);
            Assert.Null(result.LicenseData);
            Assert.Contains(content.Contains("Signature") ? "invalid signature" : "not signed", result.ValidationError);
        }

        // The licence in the data folder is the one `run` checks: the provider refuses it.
        File.WriteAllText(AppDataPath.LicenseFilePath, text);
        var provider = new LicenseProvider(new AppLicenseResult());
        Assert.Throws<InvalidOperationException>(provider.ValidateLicense);
        string? error = null;
        provider.InvalidLicense += (_, e) => error = e.LicenseError;
        provider.ValidateLicense();
        Assert.Contains("invalid signature", error);
        Assert.False(new LicenseManager(new AppLicenseResult()).Verify());
    }

    [Fact]
    public void IssueWritesSignedTextButNeverOverwritesAndItIsRefused()
    {
        using var key = ECDsa.Create();
        var output = P("pro.txt");
        IssueProCliOptions Pro(string company) => new() { RawKey = key.ExportPkcs8PrivateKeyPem(), Company = company, Email = "e@example.org", Machines = 2, Output = output };

        Assert.Contains("License written to", Verb(Pro("C")));
        var text = File.ReadAllText(output);
        Assert.Contains("Edition: Pro\n", text);
        Assert.Contains("Company: C\nEmail: e@example.org\n", text);
        Assert.Contains("Machines: 2\n", text);
        Assert.Matches("\nSignature: [A-Za-z0-9+/=]+\n$", text);

        Assert.Contains("Company: Other", Verb(Pro("Other")));
        Assert.Equal(text, File.ReadAllText(output));
        Assert.False(LicenseLoader.Import(output, EnvironmentInfo.MachineName, DateTime.UtcNow).IsValid);
        Assert.Throws<ArgumentException>(() => Verb(new IssueFreeCliOptions { Output = P("free.txt") }));
    }

    [Fact]
    public void KeygenWritesOpenSshKeysTheServerLoads()
    {
        Verb(new GenerateAllKeysCliOptions { All = true });
        var other = P("other");
        Verb(new GenerateAllKeysCliOptions { All = true, Path = other });
        Assert.Equal(4, KeyUtils.GetKeyFiles(Const.DefaultKeysFolder).Files.Length);
        Assert.Equal(4, burusftp.SshServerConfigurator.LoadServerKeys([other]).Pairs.Count);

        var ecdsa = P("ecdsa384");
        Assert.Contains("ecdsa-sha2-nistp384 (384-bit)", Verb(new GenerateSingleKeyCliOptions { KeyFile = ecdsa, Algorithm = AsymmetricKeyAlgorithmName.ECDSA, Curve = Curve.nistp384 }));
        var rsa = P("rsa3072");
        var printed = Verb(new GenerateSingleKeyCliOptions { KeyFile = rsa, Algorithm = AsymmetricKeyAlgorithmName.RSA, KeySize = 3072 });
        Assert.Contains("ssh-rsa (3072-bit)", printed);
        Assert.Contains(rsa, printed);

        foreach (var (file, type) in new[] { (ecdsa, "ecdsa-sha2-nistp384 "), (rsa, "ssh-rsa ") })
        {
            using var key = KeyLoader.LoadFile(file).Keys.Single().Key;
            Assert.StartsWith(type, Run("ssh-keygen", "-y", "-f", file));
            Assert.Contains(key.Fingerprint, Run("ssh-keygen", "-l", "-f", file));
        }
    }

    [Fact]
    public void KeygenRefusesBadOptions()
    {
        var file = P("key");
        Assert.Contains("Curve is only supported for ECDSA keys.", Refused(new GenerateSingleKeyCliOptions { KeyFile = file, Algorithm = AsymmetricKeyAlgorithmName.RSA, Curve = Curve.nistp256 }).Message);
        Assert.Contains("Cannot set both key bit length and curve.", Refused(new GenerateSingleKeyCliOptions { KeyFile = file, KeySize = 256, Curve = Curve.nistp256 }).Message);
        Assert.Contains("Unsupported RSA key size", Refused(new GenerateSingleKeyCliOptions { KeyFile = file, Algorithm = AsymmetricKeyAlgorithmName.RSA, KeySize = 1000 }).Message);
        Assert.Contains("Unsupported ECDSA key size", Refused(new GenerateSingleKeyCliOptions { KeyFile = file, KeySize = 300 }).Message);
        Assert.Contains("does not exist", Refused(new GenerateSingleKeyCliOptions { KeyFile = P("none/key") }).Message);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public void CertgenWritesSelfSignedCertificate()
    {
        Verb(new CertGenCliOptions { CertFile = P("server.pem"), Subject = "ftp.example.org", Days = 10 });
        using var pem = X509Certificate2.CreateFromPemFile(P("server.pem"), P("server.key"));
        Assert.Equal("CN=ftp.example.org", pem.Subject);
        Assert.True(pem.HasPrivateKey);
        Assert.InRange(pem.NotAfter, DateTime.Now.AddDays(9), DateTime.Now.AddDays(11));
        Assert.Contains("ftp.example.org", Run("openssl", "x509", "-noout", "-subject", "-in", P("server.pem")));
        Assert.Contains("does not exist", Refused(new CertGenCliOptions { CertFile = P("none/c.pem") }).Message);
    }

    private sealed class Resolver : IProxyResolver
    {
        public TaskCompletionSource<int> Exit { get; } = new();
        public IPEndPoint GetProxyEndpoint(IPEndPoint instanceEndpoint) => new(IPAddress.Loopback, 0);
        public Task NotifyExitedAsync(int exitCode) => Task.FromResult(Exit.TrySetResult(exitCode));
    }

    private static async Task<string> SendAsync(IPEndPoint endpoint, string message)
    {
        using var client = new TcpClient();
        await client.ConnectAsync(endpoint);
        var stream = client.GetStream();
        await stream.WriteAsync(Encoding.ASCII.GetBytes(message));
        var buffer = new byte[100];
        return Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer));
    }

    [Fact]
    public async Task IntegratedServerProxiesToChildAndReportsItsExit()
    {
        // The child program serves on the host and port it is given, echoes, and exits with 7 on "quit".
        File.WriteAllText(P("echo.sh"), """
            #!/bin/sh
            exec python3 -c '
            import socket, sys
            s = socket.socket(); s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
            s.bind((sys.argv[1], int(sys.argv[2]))); s.listen(int(sys.argv[3]))
            while True:
                c, _ = s.accept(); d = c.recv(100)
                if d == b"quit": sys.exit(7)
                c.sendall(b"echo:" + d); c.close()' "$@"
            """);
        File.SetUnixFileMode(P("echo.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = unchecked((short)((IPEndPoint)free.LocalEndpoint).Port);
        free.Stop();

        var resolver = new Resolver();
        var server = await IntegratedSftpServer.Build("localhost", port, 5, null!, resolver, null, P("echo.sh"));
        var endpoint = server.Proxier!.LocalEndpoint;
        var reply = "";
        for (var i = 0; i < 100 && reply == ""; i++)
        {
            try { reply = await SendAsync(endpoint, "hello"); } catch (IOException) { }
            if (reply == "") await Task.Delay(100);
        }
        Assert.Equal("echo:hello", reply);
        await SendAsync(endpoint, "quit");
        Assert.Equal(7, await resolver.Exit.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        await Assert.ThrowsAnyAsync<SocketException>(() => new TcpClient().ConnectAsync(endpoint));

        // Without a path the child is this program's own `run`: unlicensed, it exits with the invalid-licence code.
        var own = new Resolver();
        await IntegratedSftpServer.Build("localhost", port, 5, null!, own, null, null);
        Assert.Equal((int)ExitCode.InvalidLicense, await own.Exit.Task.WaitAsync(TimeSpan.FromSeconds(120)));
    }
}
