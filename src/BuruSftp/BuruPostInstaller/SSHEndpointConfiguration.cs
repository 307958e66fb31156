/*
 * SFTP listener settings, defaulting to port 22 and the default SFTP addresses.
 */
namespace Rebex.BuruSftp.BuruPostInstaller;

public class SSHEndpointConfiguration : EndpointConfigurationBase
{
	public SSHEndpointConfiguration()
		: base(22, DefaultAddresses.Sftp.Select(p => p.ToString()))
	{
	}
}
