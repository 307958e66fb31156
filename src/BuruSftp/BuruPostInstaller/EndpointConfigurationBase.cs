using System.Net;

namespace Rebex.BuruSftp.BuruPostInstaller;

/// <summary>
/// A listening port on a fixed set of addresses. UseDefault keeps the endpoints of the configuration template.
/// </summary>
public abstract class EndpointConfigurationBase : ModelBase
{
	private readonly string[] addresses;

	private int port;

	private bool useDefault = true;

	public int Port
	{
		get => port;
		set => SetProperty(ref port, value, "Port");
	}

	public bool UseDefault
	{
		get => useDefault;
		set => SetProperty(ref useDefault, value, "UseDefault");
	}

	public IEnumerable<IPEndPoint> IPEndPoints => addresses.Select(a => new IPEndPoint(a == "localhost" ? IPAddress.Loopback : IPAddress.Parse(a), Port));

	protected EndpointConfigurationBase(int defaultPort, IEnumerable<string> addresses)
	{
		port = defaultPort;
		this.addresses = addresses.ToArray();
	}

	/// <summary>Endpoints as "address:port" (IPv6 addresses in brackets).</summary>
	public string[] GetEndpoints() => addresses.Select(a => (a.Contains(':') ? "[" + a + "]" : a) + ":" + Port).ToArray();
}
