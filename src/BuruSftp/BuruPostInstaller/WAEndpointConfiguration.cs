/*
 * Web administration listener settings on port 8880, with a localhost URL built from the current
 * port.
 */
namespace Rebex.BuruSftp.BuruPostInstaller;

public class WAEndpointConfiguration : EndpointConfigurationBase
{
	public string WebAdminUrl => $"http://localhost:{Port}/";

	public WAEndpointConfiguration()
		: base(8880, DefaultAddresses.WebAdmin)
	{
	}
}
