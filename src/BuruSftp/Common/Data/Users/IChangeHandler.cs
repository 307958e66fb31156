/*
 * Receives user changes through two overloads: one for removed users, one for changed users with
 * context.
 */
namespace Rebex.BuruSftp.Common.Data.Users;

public interface IChangeHandler
{
	void Handle(RemovedUser item);

	void Handle(ChangedUser item, UserChangeContext context);
}
