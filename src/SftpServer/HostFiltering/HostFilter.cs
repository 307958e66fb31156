using System.Net;

namespace Rebex.SftpServer.HostFiltering;

/// <summary>
///	Represents a filter for IP addresses.
/// </summary>
public delegate bool HostFilter(IPAddress ipAddress);
