/*
 * Service settings named "Web Administration", running as "SYSTEM" by default.
 */
namespace Rebex.BuruSftp.BuruPostInstaller;

public class WAServiceConfiguration : ServiceConfigurationBase
{
	public WAServiceConfiguration()
		: base("Web Administration", "SYSTEM")
	{
	}
}
