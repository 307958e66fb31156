/*
 * Picks how to start a server instance from which parameters are set. Both host and identity lead
 * to an impersonated start, a host alone leads to a hosted launch, and anything else leads to a
 * local launch.
 */
using System;
using System.Threading.Tasks;

namespace Rebex.BuruSftp
{
    public static class IntegratedServerBuilder
    {
        public static async Task<BuruInstance> BuildAsync(BuruParameters parameters)
        {
            ArgumentNullException.ThrowIfNull(parameters, nameof(parameters));

            bool hasHost = parameters.Host is not null;
            // An identity without a host does not count here, so that case falls through to the
            // local launch.
            if (parameters.Identity is not null && hasHost)
                return await ImpersonatedBuruInstance.StartAsync(parameters).ConfigureAwait(false);

            if (hasHost)
                return HostedBuruLauncher.Launch(parameters);

            return LocalBuruLauncher.Launch(parameters);
        }

        /// <summary>
        /// Packs its positional arguments into a parameters object and applies the same launch
        /// selection.
        /// </summary>
        public static Task<BuruInstance> BuildAsync(string host, short port,
            short backlog, UserIdentity identity, string? buruClientPath, string? buruHostPath)
        {
            BuruParameters parameters = new BuruParameters
            {
                Host = host,
                Port = port,
                Backlog = backlog,
                Identity = identity,
                BuruClientPath = buruClientPath,
                BuruHostPath = buruHostPath
            };

            return BuildAsync(parameters);
        }
    }
}
