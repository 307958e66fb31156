/*
 * Supplies one runtime-config path mapping, the element type of IUserManager's mapping lists.
 */
namespace Rebex.SftpServer.Users;

public interface IUserPathMapping
{
	RuntimeConfig.PathMapping GetPathMapping();
}
