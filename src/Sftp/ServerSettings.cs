namespace Rebex.Sftp;

using Rebex.SftpServer.Config;

/// <summary>
/// Paths first-run setup works with; they forward to <see cref="AppDataPath"/>.
/// </summary>
public static class ServerSettings
{
    public static string ConfigPath => AppDataPath.ConfigPath;
    public static string AliasesPath => AppDataPath.AliasesPath;
    public static string WebConfigPath => AppDataPath.WebConfigPath;
    public static string KeyPath => AppDataPath.KeysFolder;
    public static string SampleDataPath => AppDataPath.SampleDataPath;
}
