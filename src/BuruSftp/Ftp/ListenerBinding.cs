/*
 * Turns configured binding endpoints into concrete IP endpoints and binds them to a file server.
 * FtpServerBuilder calls ResolveBindingAddressesAsync once for all listeners before creating
 * servers. It calls RegisterListeners per server after its settings are applied.
 */
namespace burusftp;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rebex.Net.Servers;
using Rebex.SftpServer;

public static class ListenerBinding
{
  /// <summary>
  /// Asynchronously resolves binding addresses.
  /// </summary>
  /// <param name="bindingAddresses">A collection of binding addresses as <see cref="System.Net.EndPoint"/>.</param>
  /// <returns>The resolved IP endpoints of each binding address.</returns>
  /// <exception cref="InvalidOperationException">Thrown when a binding conflict / collision is detected.</exception>
  public static async Task<System.Net.IPEndPoint[][]> ResolveBindingAddressesAsync(IEnumerable<System.Net.EndPoint> bindingAddresses)
  {
    var results = await Task.WhenAll(bindingAddresses.Select(static t => ListenerEndpoint.ResolveAsync(t))).ConfigureAwait(false);
    var ipEndPoints = results.Select(static t => ResolvedAddresses.ToIPEndPoints(t)).ToArray();
    // Duplicates are searched across the flattened endpoints of all listeners, so two configs
    // written differently but resolving to the same IP and port still collide; only the out array
    // is used.
    new DuplicateEndPointFinder().AreUnique(ipEndPoints.SelectMany(static t => t), out System.Net.IPEndPoint[] duplicateEndPoints);

    if (duplicateEndPoints.Length != 0)
    {
      foreach (var endpoint in duplicateEndPoints)
      {
        Serilog.Log.Error($"Binding error - IP endpoint {endpoint} has already been defined.");
      }

      // Every duplicate has already been logged, so the thrown exception carries no message of its
      // own.
      throw DomainException.Silent(new InvalidOperationException());
    }

    return ipEndPoints;
  }

  public static void RegisterListeners(IEnumerable<System.Net.IPEndPoint> endPoints, FileServer server, FileServerProtocol protocol)
  {
    foreach (var endPoint in endPoints)
    {
      // IPv6 addresses get brackets, doubled because Spectre markup reads [[ as a literal bracket,
      // so ::1 on port 21 prints as [::1]:21.
      var addressString = endPoint.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
        ? $"[[{endPoint.Address}]]"
        : endPoint.Address.ToString();

      Output.Terminal.MarkupLine($"Server will listen for [s]{protocol}[/] requests on [s]{addressString}:{endPoint.Port}[/].");
      server.Bind(endPoint, protocol);
    }
  }
}
