/*
 * Wraps an array of server instances, with one shared instance holding none.
 */
using System;

namespace Burusftp;

public record ServerRuntimeInfo(ServerInstance[] Servers)
{
    /// <summary>An empty ServerRuntimeInfo</summary>
    public static ServerRuntimeInfo EMPTY { get; } = new(Array.Empty<ServerInstance>());
}
