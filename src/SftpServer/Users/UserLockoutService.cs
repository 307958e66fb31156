using LiteDB;

namespace Rebex.SftpServer.Users;

public enum LockoutReason { Manual, FailedLogins }

public class LockoutInfo
{
	[BsonId] public string Username { get; set; } = "";
	public DateTime? UnlockTime { get; set; }
	public LockoutReason LockoutReason { get; set; }
}

/// <summary>
/// Account lockouts, kept beside the users. A lockout whose end time has passed no longer counts.
/// </summary>
public interface IUserLockoutService
{
	LockoutInfo? Lookup(string username);
	void Lock(string username, DateTime? until, LockoutReason reason = LockoutReason.Manual);
	void Unlock(string username);
	bool IsLocked(string username);
	LockoutInfo? GetLockoutInfo(string username);
}

public class UserLockoutService(UserDatabase database) : IUserLockoutService
{
	public LockoutInfo? Lookup(string username)
	{
		var info = database.Lockouts.FindById(username);
		if (info?.UnlockTime is { } t && t <= DateTime.Now)
		{
			database.Lockouts.Delete(username);
			return null;
		}

		return info;
	}

	public void Lock(string username, DateTime? until, LockoutReason reason = LockoutReason.Manual) =>
		database.Lockouts.Upsert(new LockoutInfo { Username = username, UnlockTime = until, LockoutReason = reason });

	public void Unlock(string username) => database.Lockouts.Delete(username);

	public bool IsLocked(string username) => Lookup(username) != null;

	public LockoutInfo? GetLockoutInfo(string username) => Lookup(username);
}
