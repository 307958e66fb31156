using ojxzz;

namespace Rebex.SftpServer.Users;

public interface IUserManager
{
	/// <summary>
	/// Gives the path mappings that apply to a user in the given context.
	/// </summary>
	myvpv<IUserPathMapping> GetPathMappingsForUser(pnmbt user, jyvbq context);
}
