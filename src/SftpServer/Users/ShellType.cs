namespace Rebex.SftpServer.Terminal;

/// <summary>
/// Shell a user gets for an SSH shell request: none, the server's own (virtual) shell, or an OS terminal.
/// </summary>
public enum ShellType
{
	// Declaration order decides which of the equal-valued names ToString (and so inspect) prints.
	Legacy = 1,
	Terminal = 2,
	None = 0,
	Server = 1,
	Virtual = 1,
	OS = 2,
	Standard = 2,
}
