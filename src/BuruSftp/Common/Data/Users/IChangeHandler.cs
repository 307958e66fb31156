using ojxzz;

namespace Rebex.BuruSftp.Common.Data.Users;

public interface IChangeHandler
{
	/// <summary>
	/// Has two overloads, one for each kind of changed item.
	/// </summary>
	void Handle(lyzam item);

	void Handle(jstdg item, exczr context);
}
