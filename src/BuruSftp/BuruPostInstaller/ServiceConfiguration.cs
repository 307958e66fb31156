/*
 * Service settings named "SSH/SFTP server", running as "SYSTEM" by default.
 */
namespace Rebex.BuruSftp.BuruPostInstaller;

public class ServiceConfiguration : ServiceConfigurationBase
{
	public ServiceConfiguration()
		: base("SSH/SFTP server", "SYSTEM")
	{
	}
}
