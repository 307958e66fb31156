namespace Rebex.SftpServer.State;

public static class Clock
{
	public static DateTime UtcNow => DateTime.UtcNow;
}

public static class EnvironmentInfo
{
	public static string MachineName => Environment.MachineName;
}
