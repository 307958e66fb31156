using System.Collections.Immutable;
using LiteDB;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Terminal;

namespace Rebex.SftpServer.Users;

/// <summary>
/// The stored user record (one LiteDB document in users.ldb). Other names are aliases of its members.
/// </summary>
public class UserData
{
	public UserData() { }

	public UserData(string name) => Name = name;

	[BsonId] public string Name { get; set; } = "";
	public PasswordProposition? Password { get; set; }
	public AuthenticationMode PasswordAuth { get; set; } = AuthenticationMode.Required;
	public PasswordAuthMode PasswordAuthMode { get; set; }
	public string? WindowsAccount { get; set; }
	public bool Impersonate { get; set; }
	public AuthenticationMode KeyAuth { get; set; }
	public SshPublicKey[] AuthorizedKeys { get; set; } = [];
	public string[] Roles { get; set; } = [];
	public List<PathMapping> Paths { get; set; } = [];
	public ShellSettings Shell { get; set; } = new();
	public string? Description { get; set; }
	public bool? FtpEnabled { get; set; }

	[BsonIgnore] public IReadOnlyList<PathMapping> UserDirs { get => Paths; set => Paths = value.ToList(); }
	[BsonIgnore] public bool NeedsWindowsAccount => Impersonate || PasswordAuth != AuthenticationMode.None && PasswordAuthMode.usesWindows();
	[BsonIgnore] public bool CanLogInWithPassword => PasswordAuth != AuthenticationMode.None && (Password != null && PasswordAuthMode != PasswordAuthMode.Windows || WindowsAccount != null && PasswordAuthMode.usesWindows());

	public static string? WindowsAccountError(string account) =>
		string.IsNullOrWhiteSpace(account) ? "Windows account must not be empty."
		: account.IndexOfAny(['"', '/', '[', ']', ':', ';', '|', '=', ',', '+', '*', '?', '<', '>']) >= 0 ? "Windows account '" + account + "' contains invalid characters."
		: null;

	// runtime-config view (path verbs)
	[BsonIgnore] public string Username { get => Name; set => Name = value; }
	[BsonIgnore] public ImmutableList<PathMapping> PathMap { get => Paths.ToImmutableList(); set => Paths = value.ToList(); }

	// inspect view
	[BsonIgnore] public PasswordAuthMode PasswordMode => PasswordAuthMode;
	[BsonIgnore] public PasswordProposition? PasswordHash => Password;
	[BsonIgnore] public bool PubkeyAuthAllowed => KeyAuth != AuthenticationMode.None;
	[BsonIgnore] public AuthenticationMode PubkeyAuth => KeyAuth;
	[BsonIgnore] public IReadOnlyList<SshPublicKey> PublicLocalKeys => AuthorizedKeys;
	[BsonIgnore] public bool ImpersonationEnabled => Impersonate;
	[BsonIgnore] public IReadOnlyList<PathMapping> PathMappings => Paths;
	[BsonIgnore] public ShellSettings ShellConfig => Shell;
	[BsonIgnore] public string? CustomNote => Description;
}

/// <summary>
/// Per-user shell settings; null members fall back to the server defaults.
/// </summary>
public class ShellSettings
{
	public ShellType? Type { get; set; }
	public string? HomeDirectory { get; set; }
	public string? Path { get; set; }

	[BsonIgnore] public ShellType? ShellType => Type;
	[BsonIgnore] public string? HomeDir => HomeDirectory;
	[BsonIgnore] public string? ShellPath => Path;
}

public enum AuthenticationMode
{
	// Declaration order decides which of the equal-valued names ToString (and so inspect) prints.
	Disabled = 0,
	None = 0,
	Allowed = 1,
	Required = 2,
	Password = 2,
}

/// <summary>
/// Where a password is checked: the local (SFTP server) hash, Windows, or Windows with the local hash as fallback.
/// </summary>
public enum PasswordAuthMode
{
	// Declaration order decides which of the equal-valued names ToString (and so inspect) prints.
	SftpsApp = 0,
	WindowsOrSftps = 1,
	Windows = 2,
	Local = 0,
	System = 2,
}

public static class PasswordAuthModeExtensions
{
	public static bool usesWindows(this PasswordAuthMode mode) => mode != PasswordAuthMode.SftpsApp;
}
