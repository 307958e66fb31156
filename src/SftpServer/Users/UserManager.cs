using System.Collections.ObjectModel;
using FluentValidation;

namespace Rebex.SftpServer.Users
{
	/// <summary>
	/// The one user manager: users kept in <see cref="UserDatabase"/> (users.ldb).
	/// </summary>
	public class UserManager(UserDatabase database) : IUserManager
	{
		private readonly UserValidator validator = new();

		public void AddUser(UserData user)
		{
			Check(user);
			if (UserExists(user.Name)) throw DomainException.New(new ArgumentException("User " + user.Name + " already exists."));
			database.Users.Insert(user);
		}

		public void UpdateUser(UserData user)
		{
			Check(user);
			if (!database.Users.Update(user)) throw DomainException.New(DomainException.WithCode(new ArgumentException("User " + user.Name + " was not found."), ExitCode.NotFound));
		}

		private void Check(UserData user)
		{
			var result = validator.Validate(user);
			if (!result.IsValid) throw DomainException.New(new ArgumentException(string.Join(" ", result.Errors.Select(e => e.ErrorMessage))));
		}

		public void SetUserPassword(UserData user, string password) => user.Password = PasswordProposition.Create(password);

		public bool TryGetUserData(string name, out UserData user)
		{
			user = database.Users.FindById(name);
			return user != null;
		}

		public IReadOnlyList<UserData> ListUsers() => database.Users.FindAll().OrderBy(u => u.Name, StringComparer.OrdinalIgnoreCase).ToList();

		public bool TryDeleteUser(string name)
		{
			database.Lockouts.Delete(name);
			return database.Users.Delete(name);
		}

		public bool UserExists(string name) => database.Users.FindById(name) != null;

		public void SetUserItem(UserRuntimeConfig user) => UpdateUser(user);

		public IReadOnlyCollection<UserRuntimeConfig> ListAllUsers() => ListUsers();

		public bool TryGetUserByName(string name, out UserRuntimeConfig user) => TryGetUserData(name, out user);

		public ReadOnlyCollection<IUserPathMapping> GetPathMappingsForUser(UserData user, PathMappingProtocol context) =>
			new(context == PathMappingProtocol.Ftp && user.FtpEnabled == false ? [] : user.Paths.Cast<IUserPathMapping>().ToList());
	}

	/// <summary>
	/// Rules every stored user keeps.
	/// </summary>
	public class UserValidator : AbstractValidator<UserData>
	{
		public UserValidator()
		{
			RuleFor(u => u.Name).NotEmpty().WithMessage("Username must not be empty.")
				.Matches(@"^[^\s/\\:*?""<>|]+$").WithMessage(u => $"Username '{u.Name}' contains whitespace or one of the characters / \\ : * ? \" < > |.");
			RuleForEach(u => u.Paths).Must(p => p.VirtualPath.StartsWith('/')).WithMessage((u, p) => $"Virtual path '{p.VirtualPath}' of user '{u.Name}' must start with '/'.")
				.Must(p => !string.IsNullOrWhiteSpace(p.PhysicalPath)).WithMessage((u, p) => $"Physical path of '{p.VirtualPath}' of user '{u.Name}' is empty.");
			RuleFor(u => u.Paths).Must(p => p.Select(x => x.VirtualPath).Distinct().Count() == p.Count).WithMessage(u => $"User '{u.Name}' maps a virtual path more than once.");
			RuleFor(u => u.WindowsAccount).Must(a => UserData.WindowsAccountError(a!) == null).When(u => u.WindowsAccount != null).WithMessage(u => UserData.WindowsAccountError(u.WindowsAccount!)!);
		}
	}

	/// <summary>
	/// The protocol a user's path mappings are asked for.
	/// </summary>
	public enum PathMappingProtocol { Sftp, Ftp }

	/// <summary>
	/// Items a user-change handler receives: a removed user, a changed user and the change's context.
	/// </summary>
	public record RemovedUser(string Username);

	public record ChangedUser(UserData User);

	public record UserChangeContext(bool IsNew);
}
