/*
 * Builds one FTP file server per configured FTP listener. Load first resolves every listener:
 * binding endpoints are checked for collisions through ListenerBinding, and each optional external
 * host is looked up concurrently. Only then does it create a server per listener. Each server gets
 * its TLS mode, certificate, passive address and ports, and an authorization callback object that
 * combines the IP filter check with the user, authorization and permission providers. ConfigureFtp
 * binds the endpoints last, after all settings are in place.
 */
namespace burusftp;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rebex.Net.Servers;
using Rebex.SftpServer.Config.RuntimeConfig;
using Spectre.Console;

public partial class FtpServerBuilder(
  ClientTracker serverSetup, IServerFactory serverFactory, FileSystemProviderFactory userProvider, IAuthorization accessProvider, IPermissions auditProvider, BuruSftpConfiguration runtimeConfig
) : ServerConfigurator
{
  public override async Task<FileServer[]> Load()
  {
    // Resolution is awaited before any server is created, so a binding collision or a failed
    // external lookup aborts Load before any server exists.
    var listeners = await FtpServerBuilder.ResolveListenersAsync(runtimeConfig.Ftp.Listeners).ConfigureAwait(false);

    var servers = new List<FileServer>();
    // The lambda is invoked immediately on the result of CreateServer, so each resolved listener
    // yields exactly one configured server.
    foreach (var listener in listeners)
      servers.Add(
        new Func<FileServer, FileServer>(server =>
        {
          FtpServerBuilder.ConfigureFtp(listener, server);

          foreach (var port in listener.PassivePorts)
            server.PassivePorts.Add(port);

          // Every server gets its own callbacks object, built around the same IP filter check and
          // provider instances.
          var checker = new FileSystemProviderAuthorizationCallbacks(runtimeConfig.IPFiltering.Check, userProvider, accessProvider, auditProvider);
          ConfigureProvider(checker, serverSetup, server);

          return server;
        })(CreateServer(serverFactory))
      );

    return servers.ToArray();
  }

  private static async System.Threading.Tasks.Task<ResolvedFtpListener[]> ResolveListenersAsync(FtpListenerConfig[] listenerConfigs)
  {
    var endPoints = await ListenerBinding.ResolveBindingAddressesAsync(listenerConfigs.Select(static config => config.BindingEndPoint)).ConfigureAwait(false);

    // Zip pairs configs and endpoint arrays by position, which relies on
    // ResolveBindingAddressesAsync returning one array per config in input order; Task.WhenAll
    // keeps that order.
    return await System.Threading.Tasks.Task.WhenAll(
      listenerConfigs.Zip(
        endPoints,
        FtpServerBuilder.ResolveListenerAsync
      )
    ).ConfigureAwait(false);
  }

  private static async System.Threading.Tasks.Task<ResolvedFtpListener> ResolveListenerAsync(FtpListenerConfig listenerConfig, System.Net.IPEndPoint[] endPoints)
  {
    var resolver = new ExternalAddressResolver
    {
      Listener = listenerConfig
    };
    var externalAddress = await resolver.ResolveAsync().ConfigureAwait(false);

    return new ResolvedFtpListener(
      resolver.Listener.Mode,
      externalAddress,
      endPoints,
      resolver.Listener.ServerCertificate,
      resolver.Listener.PassivePortNumbers
    );
  }

  /// <summary>
  /// Holds one listener config, so the error helpers can name its external host.
  /// </summary>
  private sealed class ExternalAddressResolver
  {
    public FtpListenerConfig Listener;

    public async Task<System.Net.IPAddress> ResolveAsync()
    {
      // With no external host the result is null, and ConfigureFtp then leaves the passive address
      // untouched.
      if (!Listener.ExternalHost.HasValue) return null;

      var lookupResult = await Listener.ExternalHost.Value.LookupAsync().ConfigureAwait(false);
      // Lookup errors are reported through CreateResolveError, which escapes the error text for
      // Spectre markup.
      var addresses = lookupResult.AddressesOrThrow(CreateResolveError);
      if (addresses.Length == 0)
        throw UserError.Throw($"Failed to resolve external address [s]{GetEscapedAddress()}[/]: No addresses found.");
      var ipv4Addresses = addresses.Where(static address => address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).ToArray();
      if (ipv4Addresses.Length == 0)
        throw UserError.Throw($"No IPv4 addresses found for external address [s]{GetEscapedAddress()}[/].");
      return ipv4Addresses[0];
    }

    /// <summary>
    /// Escaping keeps square brackets in the host text from being read as Spectre markup; this is
    /// only reached after HasValue has been checked.
    /// </summary>
    public string GetEscapedAddress() => Markup.Escape(Listener.ExternalHost.Value.ToString());

    public Exception CreateResolveError(string error) =>
      UserError.Throw($"Failed to resolve external address [s]{GetEscapedAddress()}[/]: [s]{Markup.Escape(error)}[/]");
  }

  private static void ConfigureFtp(ResolvedFtpListener listener, FileServer server)
  {
    FileServerProtocol protocol;

    var settings = server.FtpSettings;

    // Explicit and implicit TLS share one setting value, and any unlisted mode throws instead of
    // falling back to a default.
    settings.ControlTls = listener.Mode switch
    {
      FtpMode.Plain => FtpTlsMode.Disabled,
      FtpMode.ExplicitTlsOptional => FtpTlsMode.Optional,
      FtpMode.ExplicitTls => FtpTlsMode.Required,
      FtpMode.ImplicitTls => FtpTlsMode.Required,
      _ => throw new System.ArgumentOutOfRangeException()
    };

    // The data channel always uses the same TLS mode as the control channel.
    server.FtpSettings.DataTls = server.FtpSettings.ControlTls;
    server.FtpSettings.Certificate = listener.Certificate;

    // The passive address is replaced only when an external address was resolved.
    if (listener.ExternalAddress is not null)
      server.FtpSettings.PassiveAddress = listener.ExternalAddress;

    // Only implicit TLS registers under FtpImplicitTls, and every other mode that gets past the
    // switch registers under Ftp.
    protocol = listener.Mode == FtpMode.ImplicitTls
      ? FileServerProtocol.FtpImplicitTls
      : FileServerProtocol.Ftp;

    ListenerBinding.RegisterListeners(listener.EndPoints, server, protocol);
  }
}
