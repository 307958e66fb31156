using Rebex.SftpServer;

namespace Burusftp;

/// <summary>One configured file server as runtime content: starting it opens its ports, disposing closes them.</summary>
public sealed class ServerInstance : IRuntimeContent, IRuntimeComponent
{
    public ServerInstance(FileServer server)
    {
        Server = server ?? throw new ArgumentNullException(nameof(server));
    }

    public FileServer Server { get; }

    public void Start() => Server.Start();

    public void Dispose() => Server.Dispose();
}
