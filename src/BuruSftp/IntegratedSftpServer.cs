/*
 * Bundles a started server instance with its pipe and a proxier. Build starts the instance,
 * creates a proxier for the instance's endpoint, and arranges for two things when the instance
 * exits: the proxier stops, and the resolver is told the exit code.
 */
using Rebex.Net;
using Rebex.Security.Certificates;
using System;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace Rebex.BuruSftp
{
    public class IntegratedSftpServer
    {
        private readonly BuruInstance _buru;
        private readonly System.IO.Pipes.PipeStream? _pipe;
        private readonly Proxier? _proxier;

        public IntegratedSftpServer(BuruInstance buru, PipeStream? pipe, Proxier? proxier)
        {
            _buru = buru;
            _pipe = pipe;
            _proxier = proxier;
        }

        public BuruInstance Buru => _buru;

        public PipeStream? Pipe => _pipe;

        public Proxier? Proxier => _proxier;

        public static async Task<IntegratedSftpServer> Build(string host, short port,
            short backlog, UserIdentity identity, IProxyResolver proxyResolver, string? buruClientPath, string? buruHostPath)
        {
            BuruInstance instance = await IntegratedServerBuilder.BuildAsync(host, port, backlog, identity, buruClientPath, buruHostPath).ConfigureAwait(false);

            Proxier proxier = Proxier.Create(instance.Endpoint, proxyResolver);
            // The exit handler blocks on both async calls in this order, so the proxier has
            // stopped before the resolver is notified of the exit.
            instance.Exited.Subscribe(exitCode =>
            {
                proxier.StopAsync().GetAwaiter().GetResult();
                proxyResolver.NotifyExitedAsync((int)exitCode).GetAwaiter().GetResult();
            });

            return new IntegratedSftpServer(instance, instance.Pipe, proxier);
        }
    }
}
