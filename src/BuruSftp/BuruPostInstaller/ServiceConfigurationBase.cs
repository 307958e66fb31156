/*
 * Holds the settings for registering one service: whether to register and start it, which account
 * it runs under and that account's password. Each property raises a change notification through
 * SetProperty. Validate checks the custom account, and ToOptions turns the settings into install
 * options.
 */
using Rebex.SftpServer.Cli;
using Rebex.SftpServer.ConsoleApp.Cli;
using System.ServiceProcess;
using Rebex.SftpServer.Util;

namespace Rebex.BuruSftp.BuruPostInstaller;

public abstract class ServiceConfigurationBase : ModelBase
{
	private bool useCustomAccount;

	[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
	private readonly string defaultUsername;

	private string username;

	private string friendlyName;

	private bool registerAsService = true;

	private bool startImmediately = true;

	private string confirmPassword = string.Empty;

	private string password = string.Empty;

	private bool started;

	public bool RegisterAsService
	{
		get
		{
			return registerAsService;
		}
		set
		{
			base.SetProperty(ref registerAsService, value, "RegisterAsService");
		}
	}

	public bool StartImmediately
	{
		get
		{
			return startImmediately;
		}
		set
		{
			base.SetProperty(ref startImmediately, value, "StartImmediately");
		}
	}

	public bool UseCustomAccount
	{
		get
		{
			return useCustomAccount;
		}
		set
		{
			base.SetProperty(ref useCustomAccount, value, "UseCustomAccount");
		}
	}

	public string DefaultUsername => defaultUsername;

	public string Username
	{
		get
		{
			return username;
		}
		set
		{
			base.SetProperty(ref username, value, "Username");
		}
	}

	public string FriendlyName
	{
		get
		{
			return friendlyName;
		}
		set
		{
			base.SetProperty(ref friendlyName, value, "FriendlyName");
		}
	}

	public string ConfirmPassword
	{
		get
		{
			return confirmPassword;
		}
		set
		{
			base.SetProperty(ref confirmPassword, value, "ConfirmPassword");
		}
	}

	public string Password
	{
		get
		{
			return password;
		}
		set
		{
			base.SetProperty(ref password, value, "Password");
		}
	}

	public bool Started
	{
		get
		{
			return started;
		}
		set
		{
			base.SetProperty(ref started, value, "Started");
		}
	}

	protected ServiceConfigurationBase(string friendlyName, string defaultUsername)
	{
		this.defaultUsername = defaultUsername;
		this.friendlyName = friendlyName;
		// The account starts as the default one, which is "SYSTEM" for both subclasses shown.
		username = DefaultUsername;
	}

	/// <summary>
	/// Runs checks only when a custom account is chosen, in this order: a non-blank name, an
	/// account that exists, and matching passwords. The first failure returns ShowError's result.
	/// Without a custom account it returns true.
	/// </summary>
	public bool Validate()
	{
		if (UseCustomAccount)
		{
			if (string.IsNullOrWhiteSpace(Username))
			{
				return ErrorHandler.ShowError("Username must not be empty");
			}
			if (!AccountSid.TryLookup(Username, out AccountSid sid))
			{
				return ErrorHandler.ShowError("User " + Username + " does not exist");
			}
			if (Password != ConfirmPassword)
			{
				return ErrorHandler.ShowError("Passwords do not match");
			}
		}
		return true;
	}

	/// <summary>
	/// Uses the trimmed Username whether or not UseCustomAccount is set. When NullIfEmpty yields
	/// null, the password becomes None. The start mode is always Automatic.
	/// </summary>
	public SvcInstallCliOptionsBase ToOptions()
	{
		string password = Strings.NullIfEmpty(Password);
		return new SvcInstallCliOptions
		{
			ServiceUser = Username.Trim(),
			ServicePassword = ((password != null) ? Optional<string>.Some(password) : Optional<string>.None),
			StartMode = ServiceStartMode.Automatic
		};
	}
}
