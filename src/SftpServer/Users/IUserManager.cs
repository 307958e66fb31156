using ojxzz;

namespace Rebex.SftpServer.Users;

public interface IUserManager : qihmm
{
	/// <summary>
	/// Gives the path mappings that apply to a user in the given context.
	/// </summary>
	myvpv<IUserPathMapping> GetPathMappingsForUser(pnmbt user, jyvbq context);

	void AddUser(UserData user);
	void UpdateUser(UserData user);
	void SetUserPassword(UserData user, string password);
	bool TryGetUserData(string name, out UserData user);
	IReadOnlyList<UserData> ListUsers();
	bool TryDeleteUser(string name);
	bool UserExists(string name);
	void SetUserItem(UserRuntimeConfig user);
	IReadOnlyCollection<UserRuntimeConfig> ListAllUsers();
	bool TryGetUserByName(string name, out UserRuntimeConfig user);
}
