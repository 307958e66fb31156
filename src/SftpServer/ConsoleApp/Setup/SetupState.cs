namespace Rebex.SftpServer.ConsoleApp.Setup;

using Rebex.SftpServer.Config;

/// <summary>
/// Whether first-run setup has run on this data folder (a marker file in it).
/// </summary>
public static class SetupState
{
    public static bool SetupRan => File.Exists(AppDataPath.SetupStatePath);

    public static void MarkSetupRan(bool ran)
    {
        if (!ran)
        {
            File.Delete(AppDataPath.SetupStatePath);
            return;
        }

        Directory.CreateDirectory(AppDataPath.DataFolder);
        File.WriteAllText(AppDataPath.SetupStatePath, DateTime.UtcNow.ToString("O"));
    }

    /// <summary>
    /// Runs first-run setup once when it has not run yet (a new data folder, or after init).
    /// </summary>
    public static void EnsureSetup()
    {
        if (SetupRan) return;
        AppDataPath.CreateFolders();
        try
        {
            Rebex.Sftp.Program.Normalize(false);
        }
        catch (YamlDotNet.Core.YamlException e)
        {
            // The setup step already printed the line and the cause.
            throw e.MarkAsReported();
        }

        MarkSetupRan(true);
    }
}

public class ConsoleCfg
{
    /// <summary>
    /// First-run setup of the installer: asks before generating host keys.
    /// </summary>
    public void OnFirstSetup()
    {
        AppDataPath.CreateFolders();
        Rebex.Sftp.Program.Normalize(true);
    }
}
