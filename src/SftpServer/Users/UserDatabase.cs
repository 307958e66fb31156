using FluentValidation;
using LiteDB;
using Rebex.SftpServer.Users;

namespace Rebex.SftpServer
{
	public interface IUserDatabase
	{
		int GetUserCount();
	}

	/// <summary>
	/// The LiteDB file users.ldb: users and lockouts. Shared connection, so the server and the CLI can both use it.
	/// </summary>
	public sealed class UserDatabase : IUserDatabase, IDisposable
	{
		public const int CurrentVersion = 1;
		private readonly LiteDatabase db;

		public UserDatabase(string path)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
			db = new LiteDatabase(new ConnectionString { Filename = path, Connection = ConnectionType.Shared });
		}

		public ILiteCollection<UserData> Users => db.GetCollection<UserData>("users");
		public ILiteCollection<LockoutInfo> Lockouts => db.GetCollection<LockoutInfo>("lockouts");

		public int Version { get => db.UserVersion; set => db.UserVersion = value; }

		public int GetUserCount() => Users.Count();

		public void Dispose() => db.Dispose();
	}

	public class UserRepository(UserDatabase database)
	{
		public IReadOnlyList<UserData> GetAll() => database.Users.FindAll().ToList();
	}

	public interface IUserDatabaseValidator
	{
		string[] Validate(IEnumerable<UserData> users);
	}

	public class UserDatabaseValidator(UserValidationMode mode, ValidationStrictness strictness) : IUserDatabaseValidator
	{
		public UserValidationMode Mode { get; } = mode;
		public ValidationStrictness Strictness { get; } = strictness;

		public string[] Validate(IEnumerable<UserData> users) => Mode == UserValidationMode.Lenient ? [] : UserDatabaseMaintenance.ValidateAll(users, new UserValidator());
	}

	public interface IUserDatabaseLoader
	{
		UserDatabase Load();
	}

	/// <summary>
	/// Opens users.ldb, brings it to the current version and warns about invalid users (unless validation is lenient).
	/// </summary>
	public class UserDatabaseLoader(UserDatabaseOptions options, IUserDatabaseValidator validator) : IUserDatabaseLoader
	{
		public UserDatabase Load()
		{
			var database = new UserDatabase(options.Path);
			UserDatabaseMaintenance.Patch(database);
			UserDatabaseMaintenance.PrintErrors(validator.Validate(database.Users.FindAll()));
			return database;
		}
	}

	public static class UserDatabaseMaintenance
	{
		public static void Patch(UserDatabase database)
		{
			if (database.Version < UserDatabase.CurrentVersion) database.Version = UserDatabase.CurrentVersion;
		}

		public static string[] ValidateAll(IEnumerable<UserData> users, IValidator<UserData> validator) =>
			users.SelectMany(u => validator.Validate(u).Errors.Select(e => e.ErrorMessage)).ToArray();

		public static void PrintErrors(string[] errors)
		{
			foreach (var error in errors) ConsoleOutput.Messages.warning(error);
		}
	}
}
