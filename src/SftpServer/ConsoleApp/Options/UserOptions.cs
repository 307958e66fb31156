/*
 * Implements the console commands that add, list, inspect, update and delete user accounts, manage
 * their authorized SSH public keys, and lock or unlock them. Each public method takes a parsed
 * options object and checks option combinations by throwing DomainException. It then edits a
 * UserData record and hands it back to the injected IUserManager through AddUser or UpdateUser.
 * Lockout state lives in a separate IUserLockoutService: listing and inspection read it, and
 * update writes it. Key arguments become SshPublicKey objects through resolvePublicKeys, which
 * loads a file when the argument names an existing one and otherwise parses the argument text.
 */
using Rebex.Security.Cryptography;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.ConsoleApp;
using Rebex.SftpServer.ConsoleApp.Cli;
using Rebex.SftpServer.Licensing;
using Rebex.SftpServer.Security;
using Rebex.SftpServer.Terminal;
using Rebex.SftpServer.Users;
using Spectre.Console;
using System.Text;
using System.Text.RegularExpressions;

namespace Rebex.SftpServer.ConsoleApp.Options
{
	public class UserOptions
	{
		private readonly IUserManager userManager;
		/// <summary>
		/// Invoked only inside AddUser, and only when a root directory is given, so the runtime
		/// overview is fetched at call time rather than in the constructor.
		/// </summary>
		private readonly Func<SftpRuntimeServiceOverview> fServicesOverview;
		private readonly IUserLockoutService accountLockoutService;
		/// <summary>
		/// Read only by UpdateUser, whose winAuth checks reject Windows account, Windows
		/// authentication mode and impersonation changes when the flag is off.
		/// </summary>
		private readonly FeatureDescription features;

		/// <summary>
		/// Every dependency is required; a null argument throws ArgumentNullException, and no other
		/// work is done here.
		/// </summary>
		public UserOptions(IUserManager userManager, Func<SftpRuntimeServiceOverview> fServicesOverview, IUserLockoutService accountLockoutService, FeatureDescription features)
		{
			this.features = features ?? throw new ArgumentNullException(nameof(features));
			this.fServicesOverview = fServicesOverview ?? throw new ArgumentNullException(nameof(fServicesOverview));
			this.userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
			this.accountLockoutService = accountLockoutService ?? throw new ArgumentNullException(nameof(accountLockoutService));
		}

		/// <summary>
		/// Most option-combination checks run before the record is filled; the key-auth check runs
		/// only after keys are resolved. The user is stored by the single userManager.AddUser call
		/// near the end.
		/// </summary>
		public void AddUser(UserAddCliOptions options)
		{
			// The name is trimmed before use, so " alice " is stored and reported as "alice".
			var userData = new UserData(options.Username.Trim());

			if (options.PromptForPassword && options.Password != null)
			{
				// The message is built from the property names: "password" and the first letter of
				// "promptforpassword" give "Cannot set both --password and -p".
				throw DomainException.New(new ArgumentException($"Cannot set both --{nameof(UserAddCliOptions.Password).ToLower()} and -{nameof(UserAddCliOptions.PromptForPassword).ToLower()[0]}"));
			}

			if (options.Password != null && options.PasswordHash != null)
			{
				throw DomainException.New(new ArgumentException("Cannot set --password and --password-hash"));
			}

			if (options.PromptForPassword && options.PasswordHash != null)
			{
				throw DomainException.New(new ArgumentException("Cannot set both --password-hash and -p"));
			}

			if ((options.PromptForPassword || options.Password != null || options.PasswordHash != null) && options.WinAccount != null)
			{
				throw DomainException.New(new ArgumentException("Cannot set both password and windows authentication."));
			}

			// Password auth may only be switched on when a password, a hash or a Windows account backs it.
			if (options is { PromptForPassword: false, Password: null, PasswordHash: null, PasswordAuth: not null and not AuthenticationMode.None } && options.WinAccount == null)
			{
				throw DomainException.New(new ArgumentException("Cannot set --password-auth without password or --win-account"));
			}

			// Impersonate is a nullable flag; null means the option was not given, which matters
			// for the defaulting below.
			if (options.Impersonate == true)
			{
				if (options.WinAccount == null)
				{
					throw DomainException.New(new ArgumentException("Cannot set --impersonate without --win-account"));
				}

				if (options.PasswordAuth is { } && options.PasswordAuth != AuthenticationMode.Required)
				{
					throw DomainException.New(new ArgumentException("Impersonation requires --password-auth set to required"));
				}
			}

			// With a Windows account and no explicit --impersonate, impersonation later defaults
			// to true, so any password-auth value other than Required is refused unless
			// impersonation is turned off explicitly.
			if (options.WinAccount != null && options.Impersonate == null && options.PasswordAuth is { } && options.PasswordAuth != AuthenticationMode.Required)
			{
				throw DomainException.New(new ArgumentException("Impersonation requires '--password-auth required' or explicitly disable impersonation using '--impersonate false'"));
			}

			HashData? hashData = null;
			if (options.PasswordHash != null)
			{
				// The parser returns an error text, or null on success, and delivers the parsed
				// hash through the out parameter.
				var err = PasswordHashHelper.ParsePasswordHashCliOption(options.PasswordHash, out hashData);
				if (err != null) throw DomainException.New(new ArgumentException("Invalid password hash: " + err));
			}

			// An empty --password counts as no password.
			var password = string.IsNullOrEmpty(options.Password) ? null : options.Password;
			if (options.PromptForPassword)
			{
				// This cannot discard a --password value, because giving both -p and --password
				// was rejected above.
				password = ConsoleHelpers.queryNewPassword();
			}

			// Password, hash and Windows account are mutually exclusive by the checks above, so
			// this branch and the Windows-account branch below never both run.
			var hasPassword = password != null || hashData != null;
			if (password != null)
			{
				userManager.SetUserPassword(userData, password);
			}

			if (hashData != null)
			{
				userData.Password = hashData;
				if (hashData.Algorithm == HashingAlgorithmId.MD5) ConsoleOutput.Messages.warning("MD5 hashes are insecure!");
				// Salt length 0 gives the unsalted warning, lengths 1 to 7 give the short-salt
				// warning, and 8 or more gives no warning.
				if (hashData.Salt.Length == 0) ConsoleOutput.Messages.warning("Unsalted passwords are very insecure and vulnerable to rainbow table attacks!");
				else if (hashData.Salt.Length < 8) ConsoleOutput.Messages.warning("Salt is very short and thus partially vulnerable to rainbow table attacks");
			}

			if (hasPassword)
			{
				if (options.PasswordAuth == AuthenticationMode.None) ConsoleOutput.Messages.warning("Password will be set but password authentication is disabled.");
				userData.PasswordAuthMode = PasswordAuthMode.SftpsApp;
			}

			if (options.WinAccount != null)
			{
				userData.WindowsAccount = options.WinAccount;
				userData.PasswordAuthMode = options.PasswordAuthMode ?? PasswordAuthMode.WindowsOrSftps;
				// With a Windows account, impersonation defaults to on and the password mode
				// defaults to WindowsOrSftps.
				userData.Impersonate = options.Impersonate ?? true;
				userData.PasswordAuth = options.PasswordAuth ?? AuthenticationMode.Required;
			}

			// Every key argument must resolve; resolvePublicKeys throws after reporting all
			// failures, so no partial key list is stored.
			userData.AuthorizedKeys = options.Keys == null ? Array.Empty<SshPublicKey>() : resolvePublicKeys(options.Keys).ToArray();
			if (userData.AuthorizedKeys.Length != 0)
			{
				if (options.KeyAuth == AuthenticationMode.None) ConsoleOutput.Messages.warning("Key(s) will be set but key authentication is disabled");
			}
			else
			{
				if (options.KeyAuth is not null and not AuthenticationMode.None)
				{
					throw DomainException.New(new ArgumentException("Cannot set key-auth without setting keys"));
				}
			}

			var hasSomePassword = hasPassword || options.PasswordHash != null || options.WinAccount != null;

			// An explicit --password-auth always wins. Otherwise it is Required when a password, a
			// hash or a Windows account was given, and None otherwise.
			userData.PasswordAuth = options.PasswordAuth ?? (hasSomePassword ? AuthenticationMode.Required : AuthenticationMode.None);
			// Key auth follows the same rule: Required when at least one key was resolved, else
			// None.
			userData.KeyAuth = options.KeyAuth ?? (userData.AuthorizedKeys.Length != 0 ? AuthenticationMode.Required : AuthenticationMode.None);


			// WebAdmin is nullable; only an explicit true adds the role here.
			if (options.WebAdmin == true) userData.Roles = CoreHelpers.arrayAdd(userData.Roles, "webadmin");

			if (options.RootDirectory != null)
			{
				// The root directory is mapped to the virtual root "/". An explicit access string
				// wins; otherwise --read-only gives Read, and the default is Absolute.
				var pm = new PathMapping("/", CliExtensions.normalizePath(options.RootDirectory)!, FileAccessRights.Absolute)
				{
					FileAccess = options.SetFileAccessString == null ? (options.ReadOnly ? FileAccessRights.Read : FileAccessRights.Absolute) : PathMapping.ToFileAccessRights(options.SetFileAccessString),
				};


				var services = fServicesOverview().configProvider;
				// When the runtime config provider is a FileServerFacade, the physical path is
				// also registered with its server as a virtual directory, before the user itself
				// is stored.
				if (services is FileServerFacade ss)
				{
					ss.Server.AddVirtualDirectory(pm.PhysicalPath, pm.FileAccess);
				}

				userData.UserDirs = CoreHelpers.arrayAdd(userData.UserDirs, pm);
			}
			else
			{
				ConsoleOutput.Messages.warningMarkup("No root directory selected - user will be able to log in using SFTP or SCP but will only see an empty folder. Consider adding directories using [s]path[/] command.");
			}

			userData.Shell.Type = options.ShellType;

			// Shell paths are normalized and stored even when they do not exist on disk; a missing
			// path only produces a warning.
			var shellHome = CliExtensions.normalizePath(options.ShellHomeDirectory);
			userData.Shell.HomeDirectory = shellHome;
			if (shellHome != null && !Directory.Exists(shellHome)) ConsoleOutput.Messages.warningMarkup("Home directory [s]" + shellHome.EscapeMarkup() + "[/] cannot be found. Default home directory will be used.");

			var shellPath = CliExtensions.normalizePath(options.ShellPath);
			userData.Shell.Path = shellPath;
			if (shellPath != null && !File.Exists(shellPath)) ConsoleOutput.Messages.warningMarkup("Shell path [s]" + shellPath.EscapeMarkup() + "[/] cannot be found. Any attempts to request shell via SSH will most likely fail.");

			// A blank or whitespace-only note leaves the description unset.
			if (!string.IsNullOrWhiteSpace(options.Note))
			{
				userData.Description = options.Note;
			}

			userData.FtpEnabled = EnableStateExtensions.toBool(options.FtpEnabled);

			userManager.AddUser(userData);
			ConsoleOutput.Messages.markup("Added user [s]" + userData.Name.EscapeMarkup() + "[/]");
		}

		public void AddUserKey(UserKeyAddCliOptions options)
		{
			// A missing user throws with the NotFound exit code, so scripts can tell this case
			// apart from bad arguments.
			if (!userManager.TryGetUserData(options.Username, out var userData)) throw DomainException.New(DomainException.WithCode(new ArgumentException("User " + options.Username + " was not found."), ExitCode.NotFound));
			var f = !string.IsNullOrWhiteSpace(options.File);
			var z = !string.IsNullOrWhiteSpace(options.Key);
			// Exactly one source is required: -f for a file (or "-" for standard input), or -i for
			// an inline key.
			if (f && z) throw DomainException.New(new ArgumentException("Cannot use both -f and -i."));
			if (!f && !z) throw DomainException.WithHint(new ArgumentException("File and key is missing"), "Specify either -f or -i.");

			// Runs inside ExceptionWrapper.run, so parse and file errors thrown here pass through
			// that wrapper.
			SshPublicKey[] getContent()
			{
				if (z)
				{
					var parsed = PublicKeys.tryParseOpenSsh(options.Key);
					// An inline key must parse as a single OpenSSH public key; a parse failure
					// becomes an ArgumentException.
					parsed.throwIfError(_ => new ArgumentException("Could not parse public key. Only raw base-64 keys are supported."));
					return [parsed.expectValue()];
				}

				if (options.File == "-")
				{
					// Reading "-" consumes all of standard input; the text is re-encoded as UTF-8
					// so it reaches the same byte parser as file content.
					var s = Console.In.ReadToEnd();
					var d = Encoding.UTF8.GetBytes(s);
					return PublicKeys.parseKeys(d);
				}
				else
				{
					if (!File.Exists(options.File))
						throw new ArgumentException($"File '{options.File}' was not found.");
					return PublicKeys.parseKeys(File.ReadAllBytes(options.File));
				}
			}

			var content = ExceptionWrapper.run(getContent);

			foreach (var toAdd in content)
			{
				// A --comment value overrides the comment of every key read, including any comment
				// that came from the file.
				if (options.Comment != null) toAdd.Comment = options.Comment;
				// Duplicates are found with isEquivalent rather than object equality. A duplicate
				// is not added again, but its stored comment is replaced when the incoming comment
				// is non-null and different.
				var exists = userData.AuthorizedKeys.FirstOrDefault(key => key.isEquivalent(toAdd));
				if (exists != null)
				{
					ConsoleOutput.Messages.warning($"Key {toAdd.PublicKeyToString(true)} is already registered.");
					if (toAdd.Comment != null && toAdd.Comment != exists.Comment)
					{
						ConsoleOutput.Messages.info($"Updated comment for key {toAdd.PublicKeyToString(true)} from '{exists.Comment}' to '{toAdd.Comment}'.");
						exists.Comment = toAdd.Comment;
					}
					continue;
				}

				userData.AuthorizedKeys = CoreHelpers.arrayAdd(userData.AuthorizedKeys, toAdd).ToArray();
				ConsoleOutput.Messages.info("Added key " + toAdd.PublicKeyToString(true));
			}

			// The user is saved once after all keys are processed, even when every key was already
			// registered.
			userManager.UpdateUser(userData);
		}

		public void DeleteUserKey(UserKeyDeleteCliOptions options)
		{
			// Without -f, both a username and at least one filter (type, comment, fingerprint or
			// file) are required. Each missing part gets its own message.
			if (!options.Force)
			{
				var anyConditions = options.Type != null || options.Comment != null || options.Fingerprint != null || options.FilePath != null;
				if (options.Username == null)
				{
					if (!anyConditions)
					{
						ConsoleOutput.Messages.errorMarkup("This command would delete ALL keys. If that is what you want, use [white]-f[/] modifier.");
						ConsoleOutput.Messages.markup("Type [white]burusftp user key delete --help[/] for help.");
						throw DomainException.Silent(new ArgumentException("This command would delete ALL keys."));
					}

					throw DomainException.WithHint(new ArgumentException("This command could delete keys from multiple users."), "This command could delete keys from multiple users. If that is what you want, use [white]-f[/] modifier.");
				}
				else if (!anyConditions)
				{
					throw DomainException.WithHint(new ArgumentException("This command could delete multiple keys."), "This command could delete multiple keys. If that it what you want, use [white]-f[/] modifier.");
				}
			}

			var fingerprint = options.Fingerprint;
			if (fingerprint != null)
			{
				// Accepts an optional "name:" prefix followed by base-64 characters. For example,
				// "SHA256:ab+/" gives prefix "SHA256:" and hash "ab+/"; trailing '=' padding does
				// not match the pattern.
				var m = Regex.Match(fingerprint, @"^([\w\-]+\:)?([a-zA-Z0-9+/]+)$");
				if (!m.Success) throw DomainException.New(new ArgumentException("Invalid fingerprint. Use base-64 encoded SHA-256 hash of the public key."));
				var hasFpAlgo = m.Groups[1].Success;
				// The prefix is compared after upper-casing, so "sha256:" and "Sha-256:" are both
				// accepted.
				if (hasFpAlgo && m.Groups[1].Value.ToUpperInvariant()
					    is not ("SHA256:" or "SHA-256:")) throw DomainException.New(new ArgumentException("Invalid fingerprint algorithm. Only SHA-256 hash is supported."));
				// Only the bare hash is kept. It is matched later as a prefix of each key's
				// fingerprint, so shortened fingerprints also select keys.
				fingerprint = m.Groups[2].Value;
			}

			UserData[] users;
			if (options.Username == null)
			{
				// Without a username, every user's keys are searched.
				users = userManager.ListUsers().ToArray();
			}
			else
			{
				if (!userManager.TryGetUserData(options.Username, out var user)) throw DomainException.New(DomainException.WithCode(new ArgumentException("User " + options.Username + " was not found."), ExitCode.NotFound));
				users = [user];
			}

			SshPublicKey[]? publicKeyData = null;
			if (options.FilePath != null)
			{
				if (!File.Exists(options.FilePath)) throw DomainException.New(new ArgumentException("File '" + options.FilePath + "' does not exist."));
				publicKeyData = ExceptionWrapper.run(() => PublicKeys.loadKeys(options.FilePath));
			}

			var found = new List<(UserData user, SshPublicKey key)>();
			foreach (var user in users)
			{
				// Every filter that was given must match, since unset filters pass everything. An
				// empty --comment matches keys whose comment is null or empty; any other value
				// must match exactly.
				var matched = user.AuthorizedKeys
					.Where(k => options.Type == null || k.isKeyType(options.Type.Value))
					.Where(k => options.Comment is null || (options.Comment == "" ? string.IsNullOrEmpty(k.Comment) : k.Comment == options.Comment))
					.Where(k => publicKeyData == null || publicKeyData.Any(d => d.isEquivalent(k)))
					.Where(k => fingerprint == null || k.fingerprint(false).StartsWith(fingerprint));

				found.AddRange(matched.Select(key => (user, key)));
			}

			// Without -f, more than one match lists the matches and aborts before anything is
			// deleted. A single match is deleted without -f.
			if (found.Count > 1 && !options.Force)
			{
				ConsoleOutput.Messages.errorMarkup("More than one key was matched. Use [white]-f[/] to delete multiple keys.");
				foreach (var (user, k) in found)
				{
					ConsoleOutput.Messages.warning(k.PublicKeyToString(true) + " for user " + user.Name);
				}

				throw DomainException.Silent(new ArgumentException("More than one key matched."));
			}

			// No match only warns; the command still completes without an error.
			if (found.Count == 0)
			{
				ConsoleOutput.Messages.warning("No keys found matching the criteria.");
			}

			foreach (var (user, key) in found)
			{
				ConsoleOutput.Messages.markup("deleted " + key.PublicKeyToString(true) + " for user " + user.Name);
				// Removal keeps the entries that do not Equals the matched key, not the ones that
				// fail isEquivalent. The user is saved once per deleted key, and each pass starts
				// from the already shortened array.
				user.AuthorizedKeys = user.AuthorizedKeys.Where(k => !Equals(k, key)).ToArray();
				userManager.UpdateUser(user);
			}
		}

		public void ListUsers(UserListCliOptions options)
		{
			var users = userManager.ListUsers();
			// The early return also keeps Max from running on an empty list, which would throw.
			if (users.Count == 0) return;
			var maxNameLength = users.Max(u => u.Name.Length);
			foreach (var user in users)
			{
				// Lock state comes from the lockout service rather than from UserData, so each
				// user needs one lookup.
				var isLocked = accountLockoutService.IsLocked(user.Name);
				if (!options.Verbose)
				{
					AnsiConsole.MarkupLine($"[{(isLocked ? "red" : "white")}] {user.Name.EscapeMarkup()}[/]");
					continue;
				}

				var isAdmin = user.Roles.Contains("webadmin");
				// Names are padded to the longest name so the columns line up; with "bob" and
				// "alice", "bob" becomes "bob" plus two spaces.
				var paddedName = user.Name.PadRight(maxNameLength);
				// Locked takes precedence over admin for the colour: red for locked, yellow for
				// webadmin, white otherwise. 'L' and '*' mark the same states without relying on
				// colour.
				var color = isLocked ? "red" : isAdmin ? "yellow" : "white";
				var lockedChar = isLocked ? 'L' : ' ';
				var adminChar = isAdmin ? '*' : ' ';
				AnsiConsole.Markup($"[{color}]{lockedChar}{adminChar} {paddedName.EscapeMarkup()}  [/]");

				// Description and directories go through Console.Write, so Spectre markup
				// characters in them are printed literally.
				if (user.Description != null) Console.Write("(" + user.Description + ") \t");
				for (var i = 0; i < user.UserDirs.Count; i++)
				{
					if (i > 0) Console.Write(", ");
					writePath(user.UserDirs[i]);
				}

				Console.WriteLine();
			}
		}

		/// <summary>
		/// Prints one mapping as virtual path =&gt; physical path, with both escaped so brackets in
		/// paths are not read as markup.
		/// </summary>
		internal static void writePath(PathMapping mapping) => AnsiConsole.Markup($"[aqua]{mapping.VirtualPath.EscapeMarkup()}[/] => [white]{mapping.PhysicalPath.EscapeMarkup()}[/]");

		public void InspectUser(UserInspectCliOptions options)
		{
			if (!userManager.TryGetUserData(options.Username, out var user))
				UserMessages.printNotFound(options.Username);
			// Formatting, including the optional query, is done by UserInspectCmd.Run together
			// with the lockout service.
			ConsoleOutput.Raw.Output(Handlers.UserInspectCmd.Run(user, accountLockoutService, options.Query));
		}

		public void DeleteUser(UserDeleteCliOptions options)
		{
			// An unknown user only produces a warning, not an error.
			if (userManager.TryDeleteUser(options.Username))
			{
				ConsoleOutput.Messages.markup("Removed user [s]" + options.Username.EscapeMarkup() + "[/].");
			}
			else
			{
				ConsoleOutput.Messages.warningMarkup("User [s]" + options.Username.EscapeMarkup() + "[/] was not found.");
			}
		}

		/// <summary>
		/// Changes are applied in a fixed order: password, auth mode, Windows account,
		/// impersonation, roles, keys, final password-auth check, shell, note, FTP, lockout. The
		/// record is saved at the end, so a throw partway skips the userManager.UpdateUser call.
		/// </summary>
		public void UpdateUser(UserUpdateCliOptions options)
		{
			if (!userManager.TryGetUserData(options.Username, out var user)) throw DomainException.New(new KeyNotFoundException("User " + options.Username + " cannot be found."));
			if (options.Unlock == true && options.Lock.Lock)
			{
				throw new ArgumentException("Cannot specify both --unlock and --lock options.");
			}

			void changed(string s) => ConsoleOutput.Messages.markup("Updating user [s]" + options.Username.EscapeMarkup() + "[/]: " + s);
			// changedKey builds a description from bit length, algorithm and fingerprint, and the
			// caller's format wraps it into the progress message.
			void changedKey(SshPublicKey key, Func<string, string> format) => changed(format($"{key.bitLength}-bit {key.algorithm} ({key.fingerprint(false)})"));

			// An explicit impersonation request is checked against the other options before
			// anything is changed.
			if (options.Impersonate == true)
			{
				if (!features.winAuth) throw DomainException.New(new ArgumentException(nagscreen.notAvailableIn("Impersonation")));
				if (options.RemoveWindowsAccount) throw DomainException.New(new ArgumentException("Cannot set impersonation while also removing Windows account."));
				if (options.PasswordAuth is { } && options.PasswordAuth != AuthenticationMode.Required) throw new ArgumentException("Impersonation requires --password-auth required");
				if (options.PromptForPassword || options.Password != null) throw new ArgumentException("Cannot set custom password to be used with impersonation - only Windows authentication must be used.");
				if (options.PasswordAuthMode == PasswordAuthMode.SftpsApp) throw new ArgumentException("Cannot use local password with impersonation.");
			}

			// Clears the stored password. Password auth is switched off only when it is checked
			// against that local password (SftpsApp); Windows-based modes keep their setting.
			void removePassword()
			{
				if (user.Password != null)
				{
					changed("removing password");
					user.Password = null;
				}

				if (user.PasswordAuthMode == PasswordAuthMode.SftpsApp && user.PasswordAuth != AuthenticationMode.None)
				{
					user.PasswordAuth = AuthenticationMode.None;
					changed("disabling password authentication");
				}
			}

			// An empty --password, or an empty answer at the prompt (queryNewPassword returning
			// null), removes the password the same way as --remove-password.
			if (options.RemovePassword || options.Password == "")
			{
				removePassword();
			}
			else if (options.PromptForPassword)
			{
				var newPassword = ConsoleHelpers.queryNewPassword(true);
				if (newPassword == null)
				{
					removePassword();
				}
				else
				{
					userManager.SetUserPassword(user, newPassword);
					changed("changing password");
				}
			}
			else if (options.Password != null)
			{
				userManager.SetUserPassword(user, options.Password);
				changed("changing password");
			}

			// The explicit value is applied before the Windows-account step, so that step promotes
			// None to Required only when --password-auth was not given.
			if (options.PasswordAuth != null) user.PasswordAuth = options.PasswordAuth.Value;
			if (options.PasswordAuthMode != null)
			{
				user.PasswordAuthMode = options.PasswordAuthMode.Value;
				// Any mode other than SftpsApp relies on Windows authentication and needs the
				// winAuth feature.
				if (options.PasswordAuthMode != PasswordAuthMode.SftpsApp && !features.winAuth) throw DomainException.New(new ArgumentException(nagscreen.notAvailableIn("Windows authentication")));
			}

			if (!string.IsNullOrWhiteSpace(options.WindowsAccount))
			{
				if (!features.winAuth) throw DomainException.New(new ArgumentException(nagscreen.notAvailableIn("Windows account")));
				var newAccount = options.WindowsAccount.Trim();
				// A non-null error text from WindowsAccountError rejects the account.
				var err = UserData.WindowsAccountError(newAccount);
				if (err != null) throw DomainException.New(new ArgumentException(err));

				if (options.PasswordAuthMode == null) user.PasswordAuthMode = PasswordAuthMode.WindowsOrSftps;
				if (options.PasswordAuth == null && user.PasswordAuth == AuthenticationMode.None) user.PasswordAuth = AuthenticationMode.Required;
				user.WindowsAccount = newAccount;
				// Impersonation is set only when the account is in use and password auth is
				// Required; it defaults to on unless --impersonate says otherwise.
				if (user.NeedsWindowsAccount && user.PasswordAuth == AuthenticationMode.Required)
					user.Impersonate = options.Impersonate ?? true;
			}

			// This runs after the set step, so if both --win-account and --remove-win-account are
			// given, the account ends up removed.
			if (options.RemoveWindowsAccount)
			{
				user.WindowsAccount = null;
				user.Impersonate = false;
			}

			if (options.Impersonate != null)
			{
				if (options.Impersonate == false)
				{
					user.Impersonate = false;
				}
				else
				{
					if (user.WindowsAccount == null) throw DomainException.New(new ArgumentException("Cannot set impersonation without specifying Windows account - see --win-account"));
					if (user.PasswordAuthMode == PasswordAuthMode.SftpsApp) throw DomainException.New(new ArgumentException("Cannot set impersonation - switch to Windows authentication using '--win-account windows'."));
					// The message is printed only when impersonation was off; either way,
					// impersonation ends enabled with password auth Required.
					if (!user.Impersonate)
					{
						switch ((user.PasswordAuth, user.PasswordAuthMode))
						{
							case (AuthenticationMode.Required, PasswordAuthMode.SftpsApp):
								ConsoleOutput.Messages.markup("Enabling impersonation using [s]" + user.WindowsAccount + "[/] and switching authentication mode to Windows.");
								break;
							case (AuthenticationMode.Required, PasswordAuthMode.WindowsOrSftps or PasswordAuthMode.Windows):
								ConsoleOutput.Messages.markup("Enabling impersonation using [s]" + user.WindowsAccount + "[/]");
								break;
							case (_, PasswordAuthMode.SftpsApp):
								ConsoleOutput.Messages.markup("Enabling impersonation using [s]" + user.WindowsAccount + "[/], setting password authentication to required and switching authentication mode to Windows.");
								break;
							case (_, PasswordAuthMode.WindowsOrSftps or PasswordAuthMode.Windows):
								ConsoleOutput.Messages.markup("Enabling impersonation using [s]" + user.WindowsAccount + "[/] and setting password authentication to required.");
								break;
							default:
								throw new NotSupportedException();
						}
					}

					user.Impersonate = true;
					user.PasswordAuth = AuthenticationMode.Required;
					if (user.PasswordAuthMode == PasswordAuthMode.SftpsApp)
						user.PasswordAuthMode = options.PasswordAuthMode ?? PasswordAuthMode.WindowsOrSftps;
				}
			}

			if (options.WebAdmin != null)
			{
				// A role change happens only when it alters the state, so repeating the same flag
				// reports nothing.
				switch (options.WebAdmin)
				{
					case true when !user.Roles.Contains("webadmin"):
						changed("adding role [s]" + "webadmin".EscapeMarkup() + "[/]");
						user.Roles = CoreHelpers.arrayAdd(user.Roles, "webadmin");
						break;
					case false when user.Roles.Contains("webadmin"):
						changed("removing role [s]" + "webadmin".EscapeMarkup() + "[/]");
						user.Roles = CoreHelpers.arrayRemove(user.Roles, "webadmin");
						break;
				}
			}

			{
				// Key options are applied in the order remove, set, add. keysChanged records only
				// removals and drives the "no keys left" warnings; keysAdded drives the key-auth
				// default.
				var keysChanged = false;
				var keysAdded = false;

				if (options.RemoveKeys != null && options.RemoveKeys.Any())
				{
					// Each entry is a matchPublicKey filter: "*", a fingerprint prefix, or an
					// algorithm name.
					var keysToRemove = user.AuthorizedKeys.Where(key => options.RemoveKeys.Any(deleteEntry => matchPublicKey(key, deleteEntry))).ToArray();
					foreach (var key in keysToRemove) changedKey(key, s => "removing public key " + s);
					keysChanged |= keysToRemove.Length > 0;
					user.AuthorizedKeys = user.AuthorizedKeys.Except(keysToRemove).ToArray();
				}

				if (options.SetKeys != null && options.SetKeys.Any())
				{
					var newKeys = resolvePublicKeys(options.SetKeys);
					// Set replaces the whole list. Stored keys equivalent to a new key keep their
					// stored object and comment, all other stored keys are removed, and the
					// remaining new keys are appended.
					var existingKeys = user.AuthorizedKeys.Where(k => newKeys.Any(nk => nk.isEquivalent(k))).ToArray();
					var removedKeys = user.AuthorizedKeys.Except(existingKeys).ToArray();
					var addKeys = newKeys.Where(nk => !existingKeys.Any(k => k.isEquivalent(nk))).ToArray();

					foreach (var key in existingKeys) changedKey(key, s => "key " + s + " already exists");
					foreach (var key in removedKeys) changedKey(key, s => "removing key " + s);
					foreach (var key in addKeys) changedKey(key, s => "adding key " + s);
					keysChanged |= removedKeys.Length > 0;
					user.AuthorizedKeys = user.AuthorizedKeys.Except(removedKeys).Concat(addKeys).ToArray();
					if (addKeys.Length > 0) keysAdded = true;
				}

				if (options.AddKeys != null && options.AddKeys.Any())
				{
					var keys = resolvePublicKeys(options.AddKeys);
					// Keys equivalent to one already stored are reported as existing and not added
					// again.
					var addKeys = keys.Where(key => !user.AuthorizedKeys.Any(k => k.isEquivalent(key))).ToArray();
					var existKeys = keys.Except(addKeys);
					foreach (var key in addKeys) changedKey(key, s => "adding key " + s);
					foreach (var key in existKeys) changedKey(key, s => "key " + s + " already exists");
					if (addKeys.Length > 0) keysAdded = true;
					user.AuthorizedKeys = user.AuthorizedKeys.Concat(addKeys).ToArray();
				}

				// Adding the first keys to a user with key auth None switches it to Required,
				// unless --key-auth was given.
				if (keysAdded && options.KeyAuth is null && user.KeyAuth == AuthenticationMode.None)
				{
					user.KeyAuth = AuthenticationMode.Required;
				}

				if (options.KeyAuth != null) user.KeyAuth = options.KeyAuth.Value;

				// The warnings fire only when the list is empty after all key changes: for an
				// explicit non-None key auth, or when removals left Required key auth, or Allowed
				// key auth with no password or Windows route.
				if (user.AuthorizedKeys.Length == 0)
				{
					if (options.KeyAuth != null)
					{
						if (options.KeyAuth != AuthenticationMode.None)
						{
							ConsoleOutput.Messages.warning($"Public key authentication is {options.KeyAuth.Value.ToString().ToLowerInvariant()} but user has no associated public keys.");
						}
					}
					else
					{
						if (keysChanged && user.KeyAuth == AuthenticationMode.Required) ConsoleOutput.Messages.warningMarkup("No public keys left. User will not be able to log in. Use [white]burusftp user update --key-auth disable[/] to disable public key authentication.");
						if (keysChanged && user.KeyAuth == AuthenticationMode.Allowed)
						{
							if (!user.CanLogInWithPassword && !user.NeedsWindowsAccount)
							{
								ConsoleOutput.Messages.warning("No public keys left and password authentication is not enabled. User will not be able to log in.");
							}
						}
					}
				}
			}

			// Enabling password auth is checked against the final state: Windows modes need an
			// account, and SftpsApp needs a stored password.
			if (options.PasswordAuth is not null and not AuthenticationMode.None)
			{
				if (PasswordAuthModeExtensions.usesWindows(user.PasswordAuthMode) && user.WindowsAccount == null ||
				    user.PasswordAuthMode == PasswordAuthMode.SftpsApp && user.Password == null)
					throw DomainException.New(new ArgumentException("Cannot enable password authentication without password or windows account."));
			}

			if (options.ShellType != null)
			{
				// Default maps to null, which clears the per-user shell type; Terminal maps to
				// ShellType.Standard.
				var oType = options.ShellType switch
				{
					UserUpdateCliOptions.ShellTypeExtended.Default => (ShellType?)null,
					UserUpdateCliOptions.ShellTypeExtended.None => ShellType.None,
					UserUpdateCliOptions.ShellTypeExtended.Legacy => ShellType.Legacy,
					UserUpdateCliOptions.ShellTypeExtended.Terminal => ShellType.Standard,
					_ => throw new ArgumentOutOfRangeException()
				};

				if (user.Shell.Type != oType)
				{
					changed("updating shell type to [s]" + (oType?.ToString().ToLowerInvariant() ?? "default") + "[/]");
				}

				user.Shell.Type = oType;
			}

			// As when adding a user, a path that does not exist is still stored and only produces
			// a warning.
			if (options.ShellPath != null)
			{
				var newPath = CliExtensions.normalizePath(options.ShellPath);
				user.Shell.Path = newPath;
				if (newPath != null && !File.Exists(newPath)) ConsoleOutput.Messages.warningMarkup("Shell path [s]" + newPath.EscapeMarkup() + "[/] cannot be found. Any attempts to request shell via SSH will most likely fail.");
			}

			if (options.ShellHomeDirectory != null)
			{
				var newHome = CliExtensions.normalizePath(options.ShellHomeDirectory);
				user.Shell.HomeDirectory = newHome;
				if (newHome != null && !Directory.Exists(newHome)) ConsoleOutput.Messages.warningMarkup("Home directory [s]" + newHome.EscapeMarkup() + "[/] cannot be found. Default home directory will be used.");
			}

			if (options.Note != null)
			{
				// A null --note leaves the description untouched; a blank note clears it.
				user.Description = string.IsNullOrWhiteSpace(options.Note) ? null : options.Note;
			}

			if (options.Ftp != null) user.FtpEnabled = EnableStateExtensions.toBool(options.Ftp.Value);


			// Lock changes go to the lockout service directly and do not depend on the
			// userManager.UpdateUser call that follows.
			updateLockout(options);

			userManager.UpdateUser(user);

			// The warning comes after saving, so the record is stored even though Windows logins
			// will not work in this edition.
			if (!features.winAuth)
			{
				if (user.NeedsWindowsAccount)
				{
					ConsoleOutput.Messages.warning("Windows authentication is not available in this edition. User will not be able to log in using Windows credentials.");
				}
			}
		}

		/// <summary>
		/// Both flags together were already rejected in UpdateUser, so at most one branch has a
		/// request to act on.
		/// </summary>
		void updateLockout(UserUpdateCliOptions options)
		{
			if (options.Unlock == true)
			{
				unlockAccount(options);
			}
			else if (options.Lock.Lock)
			{
				lockAccount(options);
			}
		}

		void lockAccount(UserUpdateCliOptions options)
		{
			// The state is read before locking only so the message can tell a new lock from an
			// existing one; Lock is called in both cases.
			var current = accountLockoutService.Lookup(options.Username);
			DateTime? lockEndTime;
			if (options.Lock.untilAvail && !string.IsNullOrWhiteSpace(options.Lock.untilStr))
			{
				// Without an --until value the lock is stored with a null end time; an unparsable
				// value throws a DomainException with the validator's message.
				lockEndTime = validation.timeSpan(options.Lock.untilStr).orThrow(m => DomainException.New(new ArgumentException(m)));
			}
			else
			{
				lockEndTime = null;
			}

			accountLockoutService.Lock(options.Username, lockEndTime);
			var s = "[s]" + options.Username.EscapeMarkup() + "[/]";
			ConsoleOutput.Messages.markup(current == null ? formatAccountLocked(s, lockEndTime) : formatAccountAlreadyLocked(s));
		}

		private static string formatAccountLocked(string account, DateTime? tilTime)
		{
			// A set end time adds " until <time>." to the message; otherwise it ends with a plain
			// period.
			var untilText = tilTime.HasValue ? $" until {tilTime.Value}." : ".";
			return $"User {account} is now locked{untilText}";
		}

		private static string formatAccountAlreadyLocked(string account)
		{
			return $"User {account} was already locked.";
		}

		void unlockAccount(UserUpdateCliOptions options)
		{
			// Unlock is called even when no lock exists; the earlier lookup only chooses the
			// message.
			var current = accountLockoutService.Lookup(options.Username);
			accountLockoutService.Unlock(options.Username);
			ConsoleOutput.Messages.markup(current != null ? "User [s]" + options.Username.EscapeMarkup() + "[/] is now unlocked." : "User [s]" + options.Username.EscapeMarkup() + "[/] is not locked.");
		}

		bool matchPublicKey(SshPublicKey key, string filter)
		{
			// Checks run in order: "*" matches every key, then a fingerprint prefix, then a
			// case-insensitive algorithm name checked with isKeyType.
			if (filter == "*") return true;

			var fingerprint = key.fingerprint(false);
			if (fingerprint.StartsWith(filter)) return true;

			if (Enum.TryParse<SshPublicKeyAlgorithm>(filter, true, out var algorithm) && key.isKeyType(algorithm)) return true;

			return false;
		}

		private IReadOnlyList<SshPublicKey> resolvePublicKeys(IEnumerable<string?> specs)
		{
			var newKeys = new List<SshPublicKey>();
			var exceptions = new List<Exception>();
			// A spec that names an existing file is loaded from disk; any other text is parsed as
			// UTF-8 key data, so one spec may yield several keys.
			foreach (var spec in specs)
			{
				try
				{
					newKeys.AddRange(File.Exists(spec!) ? PublicKeys.loadKeys(spec!) : PublicKeys.parseKeys(Encoding.UTF8.GetBytes(spec!)));
				}
				catch (Exception e)
				{
					// Failures are collected rather than thrown, so every bad spec is reported
					// before the call aborts.
					exceptions.Add(e);
				}
			}

			if (exceptions.Count > 0)
			{
				foreach (var exception in exceptions) ConsoleOutput.Messages.error(exception.Message);
				// Only the first exception is rethrown, silently, because all messages were
				// already printed; no keys are returned when any spec fails.
				throw DomainException.Silent(exceptions[0]);
			}

			return newKeys;
		}
	}
}
