/*
 * Imports FileZilla Server users into the user store after showing what will change and asking for
 * confirmation. GetUserConfig resolves the config file path, the constructor loads that XML at
 * once, and Import filters the users, previews their mappings and only then adds them.
 */
using System.Xml.Linq;
using Rebex.SftpServer.Config;

namespace Rebex.SftpServer.ConsoleApp.Filezilla;

public class FilezillaUserConfigImporter
{
    private const string DefaultConfigFileName = "FileZilla Server.xml";
    private const string DefaultConfigDirectory = @"c:\Program Files (x86)\FileZilla Server";
    private readonly XDocument document;
    private readonly string sourcePath;
    private readonly IUserManager userStore;

    public FilezillaUserConfigImporter(string configPath, IUserManager users)
    {
        if (configPath == null)
            throw new ArgumentNullException(nameof(configPath));

        // The file is parsed here in the constructor, so a missing or malformed file fails before
        // Import runs.
        document = XDocument.Load(configPath);

        sourcePath = configPath;
        userStore = users ?? throw new ArgumentNullException(nameof(users));
    }

    public static string GetUserConfig(string configurationPath)
    {
        // A blank argument falls back to the default install directory, and a directory is
        // completed with the default file name; a path to a file is used as given.
        if (string.IsNullOrWhiteSpace(configurationPath))
            configurationPath = DefaultConfigDirectory;

        if (Directory.Exists(configurationPath))
            configurationPath = Path.Combine(configurationPath, DefaultConfigFileName);

        if (!File.Exists(configurationPath))
            throw DomainException.New(new ArgumentException("FileZilla configuration file cannot be found at " + configurationPath));

        return configurationPath;
    }

    public void Import()
    {
        #region Load and query source configuration
        Serilog.Log.Information("Importing users from \"{File:l}\"", sourcePath);
        var ftpUsers = FilezillaUser.ReadUsers(this.document);
        if (ftpUsers.Length == 0)
        {
            Serilog.Log.Warning("No users found");
            return;
        }

        var ftpUsersOk = ftpUsers
            .Where(u => u.Enabled)
            .OrderBy(u => u.Name)
            .ToArray();

        // The return is deferred until the disabled users have been listed, so the log still
        // explains why nothing was imported.
        if (ftpUsersOk.Length == 0)
            Serilog.Log.Warning("There are no users eligible for import - all users were marked as disabled.");

        var skippedAsDisabled = ftpUsers
            .Where(u => !u.Enabled)
            .OrderBy(u => u.Name)
            .ToArray();

        if (skippedAsDisabled.Length > 0)
        {
            Serilog.Log.Warning("{Users} user(s) are marked as disabled and are not eligible for import:", skippedAsDisabled.Length);

            foreach (var disabledUser in skippedAsDisabled)
                Serilog.Log.Information("  {Username:l}", disabledUser.Name);
        }

        if (ftpUsersOk.Length == 0)
            return;

        // Names already in the store are skipped, never overwritten.
        var existingUsers = ftpUsersOk.Where(u => userStore.UserExists(u.Name)).ToArray();
        if (existingUsers.Length > 0)
        {
            Serilog.Log.Warning("Found {Users} user(s) which already exist in Buru database and won't be added: ", existingUsers.Length);

            foreach (var disabledUser in existingUsers)
                Serilog.Log.Information("  {Username:l}", disabledUser.Name);
        }

        // Except compares by reference here, which works because existingUsers holds the same
        // instances taken from ftpUsersOk.
        ftpUsersOk = ftpUsersOk.Except(existingUsers).ToArray();
        if (ftpUsersOk.Length == 0)
        {
            Serilog.Log.Warning("No users left for import.");
            return;
        }

        // All users are converted before the prompt, so a user whose hash is not SHA-512 aborts
        // the import before anything is written.
        var users = ftpUsersOk.Select(f => f.ToUser()).ToArray();
        Serilog.Log.Information("The following {Count} user(s) will be imported: ", users.Length);
        foreach (var user in users)
        {
            Serilog.Log.Information("  {Username:l}:", user.Name);
            foreach (var path in user.Paths)
            {
                Serilog.Log.Information(
                    "    {RootDir:l} => {Phys:l} [{Access:l}]",
                    path.VirtualPath,
                    path.PhysicalPath,
                    RuntimeConfig.PathMapping.SerializeFileAccessRights(path.FileAccess));
            }
        }

        Serilog.Log.Warning("Note that permission settings are just approximations as the FileZilla permission model does not match Buru Server model.");

        // Declining leaves the store untouched, because the previewed users are added only after a
        // yes.
        if (!YesNoQuestion.Ask("Do you wish to proceed?"))
            return;

        // Users are added in name order, the order they were sorted in.
        foreach (var user in users)
            userStore.AddUser(user);

        Serilog.Log.Information("{Count} user(s) were successfully imported.", users.Length);
        #endregion
    }
}
