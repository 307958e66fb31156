namespace Rebex.SftpServer.Config;

/// <summary>
/// The data layout: every file the program reads or writes lives under the installation folder.
/// </summary>
public static class AppDataPath
{
    /// <summary>
    /// Test hook: roots the data layout at another folder; null uses the program's folder.
    /// </summary>
    internal static string? Root { get; set; }

    public static string ProgramDirectory => AppContext.BaseDirectory;
    public static string InstallationDirectory => Root ?? ProgramDirectory;
    public static string ConfigFolder => Path.Combine(InstallationDirectory, "config");
    public static string ConfigPath => Path.Combine(ConfigFolder, "config.yaml");
    public static string AliasesPath => Path.Combine(ConfigFolder, "aliases");
    public static string WebConfigPath => Path.Combine(ConfigFolder, "webconfig.yaml");
    public static string KeysFolder => Path.Combine(ConfigFolder, "keys");
    public static string DataFolder => Path.Combine(InstallationDirectory, "data");
    public static string UserDatabasePath => Path.Combine(DataFolder, "users.ldb");
    public static string SetupStatePath => Path.Combine(DataFolder, "setup-state");
    public static string LogsFolder => Path.Combine(InstallationDirectory, "logs");
    public static string ConsoleRunLogsFolder => Path.Combine(LogsFolder, "run");
    public static string SampleDataPath => ProgramDirectory;
    public static string LicenseFilePath => GetPathToLicenseInfo(InstallationDirectory);

    public static string GetPathToLicenseInfo(string directory) => Path.Combine(directory, "licenseinfo.txt");
    public static string GetPathToPlainLicenseInfo(string directory) => Path.Combine(directory, "license.txt");

    /// <summary>
    /// A file shipped with the program, or one in the given folder.
    /// </summary>
    public static string GetFilePath(string fileName, string? folder) => Path.Combine(folder ?? ProgramDirectory, fileName);

    /// <summary>
    /// Relative paths in the configuration are relative to the installation folder.
    /// </summary>
    public static string ResolvePath(string path) => Path.GetFullPath(path, InstallationDirectory);

    public static string ExecutablePath(string name) => Path.Combine(ProgramDirectory, OperatingSystem.IsWindows() ? name + ".exe" : name);
    public static string SftpExecutablePath => ExecutablePath("burusftp");
    public static string WebAdminExecutablePath => ExecutablePath("burusftpwa");

    public static void CreateFolders()
    {
        Directory.CreateDirectory(ConfigFolder);
        Directory.CreateDirectory(DataFolder);
    }
}

public static class CommonConstants
{
    public static string ConfigurationFullPath => AppDataPath.ConfigPath;
    public static string AliasDatabaseFullPath => AppDataPath.AliasesPath;
    public static string UserDatabaseFullPath => AppDataPath.UserDatabasePath;
}

public static class Const
{
    public static string DefaultKeysFolder => AppDataPath.KeysFolder;
    public static string ServerConfigPath => AppDataPath.ConfigPath;
    public static string WebConfigPath => AppDataPath.WebConfigPath;
}

public static class jcrxp
{
    public static string igqts => AppDataPath.LicenseFilePath;
}

public static class PathHelper
{
    /// <summary>
    /// Resolves a path against the given root, or the installation folder; null gives the aliases file.
    /// </summary>
    public static string ResolvePathFromAppRoot(string? path, string? root)
        => path is null ? AppDataPath.AliasesPath : Path.GetFullPath(path, root ?? AppDataPath.InstallationDirectory);
}
