namespace ojxzz;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rebex.Net.Servers;
using Rebex.SftpServer.Config.RuntimeConfig;

public partial class FtpServerBuilder(
  bgzbb serverSetup, krhjp serverFactory, qqqzw userProvider, xzzhn accessProvider, wvjfe auditProvider, luwpp runtimeConfig
) : ixkrz
{
  public override async Task<mkseg[]> arzhm()
  {
    // Addresses are resolved and checked for duplicates before any server is built, so a collision
    // stops startup with no listener registered.
    var listeners = await FtpServerBuilder.ResolveListenersAsync(runtimeConfig.iazpz.mmsbm).ConfigureAwait(false);

    var servers = new List<mkseg>();
    foreach (var listener in listeners)
      servers.Add(
        new Func<mkseg, mkseg>(server =>
        {
          FtpServerBuilder.ConfigureFtp(listener, server);

          foreach (var port in listener.fjurh)
            server.PassivePorts.Add(port);

          // Each server gets its own checker instance.
          var checker = new dypib(runtimeConfig.rsmwd.Check, userProvider, accessProvider, auditProvider);
          vsgdo(checker, serverSetup, server);

          return server;
        })(qxipm(serverFactory))
      );

    return servers.ToArray();
  }

  private static async System.Threading.Tasks.Task<tbjpv[]> ResolveListenersAsync(wisbl[] listenerConfigs)
  {
    var endPoints = await ListenerBinding.ResolveBindingAddressesAsync(listenerConfigs.Select(static config => config.avoaw)).ConfigureAwait(false);

    // Zip pairs each config with the endpoints resolved from its own address, which relies on the
    // resolver keeping input order.
    return await System.Threading.Tasks.Task.WhenAll(
      listenerConfigs.Zip(
        endPoints,
        FtpServerBuilder.ResolveListenerAsync
      )
    ).ConfigureAwait(false);
  }

  private static async System.Threading.Tasks.Task<tbjpv> ResolveListenerAsync(wisbl listenerConfig, System.Net.IPEndPoint[] endPoints)
  {
    var resolver = new ExternalAddressResolver
    {
      Listener = listenerConfig
    };
    var externalAddress = await resolver.ResolveAsync().ConfigureAwait(false);

    return new tbjpv(
      resolver.Listener.bnssb,
      externalAddress,
      endPoints,
      resolver.Listener.qknta,
      resolver.Listener.jcusn
    );
  }

  private sealed class ExternalAddressResolver
  {
    public wisbl Listener;

    public async Task<System.Net.IPAddress> ResolveAsync()
    {
      // Without a configured external address, null is returned and no lookup is made.
      if (!Listener.gdrrd.HasValue) return null;

      var lookupResult = await Listener.gdrrd.Value.fquvq().ConfigureAwait(false);
      var addresses = lookupResult.eqdef(CreateResolveError);
      // An empty lookup result and a result with no IPv4 address are reported separately, so the
      // message shows which case failed.
      if (addresses.Length == 0)
        throw hwhqk.vjagt($"Failed to resolve external address [s]{GetEscapedAddress()}[/]: No addresses found.");
      var ipv4Addresses = addresses.Where(static address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToArray();
      if (ipv4Addresses.Length == 0)
        throw hwhqk.vjagt($"No IPv4 addresses found for external address [s]{GetEscapedAddress()}[/].");
      // Only the first IPv4 address is used, even when the lookup returns several.
      return ipv4Addresses[0];
    }

    public string GetEscapedAddress() => ftmen.anjud(Listener.gdrrd.Value.ToString());

    public Exception CreateResolveError(string error) =>
      hwhqk.vjagt($"Failed to resolve external address [s]{GetEscapedAddress()}[/]: [s]{ftmen.anjud(error)}[/]");
  }

  private static void ConfigureFtp(tbjpv listener, mkseg server)
  {
    FileServerProtocol protocol;

    var settings = server.FtpSettings;

    // Explicit and implicit TLS share one setting value, and any unlisted mode throws instead of
    // falling back to a default.
    settings.ControlTls = listener.mnpbz switch
    {
      FtpMode.Plain => FtpTlsMode.Disabled,
      FtpMode.ExplicitTlsOptional => FtpTlsMode.Optional,
      FtpMode.ExplicitTls => FtpTlsMode.Required,
      FtpMode.ImplicitTls => FtpTlsMode.Required,
      _ => throw new System.ArgumentOutOfRangeException()
    };

    // This setting is copied from the one chosen above, so the two always match.
    server.FtpSettings.DataTls = server.FtpSettings.ControlTls;
    server.FtpSettings.Certificate = listener.ktilm;

    if (listener.qkapg is not null)
      server.FtpSettings.PassiveAddress = listener.qkapg;

    // Only implicit TLS registers under FtpImplicitTls, and every other mode that gets past the
    // switch registers under Ftp.
    protocol = listener.mnpbz == FtpMode.ImplicitTls
      ? FileServerProtocol.FtpImplicitTls
      : FileServerProtocol.Ftp;

    ListenerBinding.RegisterListeners(listener.mkcjs, server, protocol);
  }
}
