/*
 * Stores and looks up users. It adds, updates, deletes and lists UserData records by name, sets
 * passwords, and resolves a user's path mappings for a protocol. It also handles runtime-config
 * user records, with Try methods reporting success instead of throwing.
 */
using System.Collections.ObjectModel;

namespace Rebex.SftpServer.Users;

public interface IUserManager
{
	ReadOnlyCollection<IUserPathMapping> GetPathMappingsForUser(UserData user, PathMappingProtocol context);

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
