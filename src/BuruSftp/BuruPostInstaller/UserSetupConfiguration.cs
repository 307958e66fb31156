/*
 * Holds the first user to create during setup: name, password and its repetition, web admin access
 * and an optional root folder. Validate checks these only when a name was entered, and ToUser
 * builds the UserData record from them.
 */
using System.IO;
using Rebex.SftpServer;
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Users;
using Rebex.SftpServer.Util;

namespace Rebex.BuruSftp.BuruPostInstaller;

public class UserSetupConfiguration : ModelBase
{
	private string username = string.Empty;

	private string password = string.Empty;

	private string repeatPassword = string.Empty;

	private bool adminAccess = true;

	private string rootDirectory = "";

	public string Username
	{
		get
		{
			return username;
		}
		set
		{
			SetProperty(ref username, value, "Username");
			// CreateUser is computed from Username, so its change is announced here as well.
			OnPropertyChanged("CreateUser");
		}
	}

	public bool CreateUser => !string.IsNullOrWhiteSpace(Username);

	public string Password
	{
		get
		{
			return password;
		}
		set
		{
			SetProperty(ref password, value, "Password");
		}
	}

	public string RepeatPassword
	{
		get
		{
			return repeatPassword;
		}
		set
		{
			SetProperty(ref repeatPassword, value, "RepeatPassword");
		}
	}

	public bool AdminAccess
	{
		get
		{
			return adminAccess;
		}
		set
		{
			SetProperty(ref adminAccess, value, "AdminAccess");
		}
	}

	public string RootDirectory
	{
		get
		{
			return rootDirectory;
		}
		set
		{
			SetProperty(ref rootDirectory, value, "RootDirectory");
		}
	}

	public bool Validate()
	{
		if (CreateUser)
		{
			if (string.IsNullOrWhiteSpace(Password))
			{
				return ErrorHandler.ShowError("Password must not be empty");
			}
			if (Password != RepeatPassword)
			{
				return ErrorHandler.ShowError("Passwords must match");
			}
			if (string.IsNullOrWhiteSpace(Username))
			{
				return ErrorHandler.ShowError("Username must not be empty");
			}
			// A missing root folder is a recoverable error: validation fails only if
			// ShowRecoverableError returns false.
			if (!string.IsNullOrWhiteSpace(RootDirectory) && !Directory.Exists(RootDirectory.Trim()) && 
                !ErrorHandler.ShowRecoverableError("Directory does not exist"))
			{
				return false;
			}
		}
		return true;
	}

	public UserData ToUser(IUserManager userManager)
	{
		UserData user = new UserData
		{
			Name = Username.Trim(),
			PasswordAuth = AuthenticationMode.Password
		};
		// Example: "  D:\data " trims to "D:\data" and maps "/" to it with full access. A blank
		// root trims to an empty string and adds no mapping.
		string text = RootDirectory.Trim();
		if (text != string.Empty)
		{
			user.UserDirs = new PathMapping[1]
			{
				new PathMapping("/", text, FileAccessRights.FullAccess)
			};
		}
		// The password is trimmed before it is set, so spaces around it are not part of the stored
		// password.
		userManager.SetUserPassword(user, Password.Trim());
		return user;
	}
}
