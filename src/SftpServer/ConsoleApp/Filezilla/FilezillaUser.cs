/*
 * Reads FileZilla user entries from the server XML and converts each into a UserData account.
 * ReadUsers loads the groups first so FromElement can attach each user's group by name. ToUser
 * then merges the user's own permissions with the group's, decodes the stored SHA-512 hash and
 * salt, and drops mappings that repeat a virtual path. The extension helpers read the Option child
 * elements both classes depend on.
 */
using System.Xml.Linq;
using System.Xml.XPath;
using Rebex.Security.Cryptography;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.ConsoleApp;

namespace Rebex.SftpServer.ConsoleApp.Filezilla;

public class FilezillaUser
{
    public bool Enabled { get; set; }

    public FilezillaGroup? Group { get; set; }

    public required string Name { get; set; }

    public string? PasswordHash { get; set; }

    public IList<FilezillaPermission>? Permissions { get; set; }

    public string? Salt { get; set; }

    public UserData ToUser()
    {
        ArgumentNullException.ThrowIfNull(Permissions, "Permissions");
        ArgumentNullException.ThrowIfNull(PasswordHash, "Pass");

        // Group mappings get ":u" replaced with this user's name, so one group entry yields
        // per-user paths, while the user's own paths are taken literally.
        var groupDirs = Group?.Permissions.SelectMany(p => p.ToPathMappings(Name, true))
            ?? Enumerable.Empty<RuntimeConfig.PathMapping>();

        var userDirs = Permissions
            .SelectMany(p => p.ToPathMappings(Name, false));

        // A SHA-512 digest is 64 bytes, which is 128 hex digits, so any other length is rejected
        // before parsing.
        if (PasswordHash.Length != 128)
            throw new NotSupportedException("Password is not SHA-512.");

        // Each pair of hex digits becomes one byte, so index p reads characters 2p and 2p+1.
        var hash = Enumerable.Range(0, PasswordHash.Length / 2)
            .Select(p => byte.Parse(PasswordHash.Substring(p * 2, 2), System.Globalization.NumberStyles.HexNumber))
            .ToArray();

        var result = new UserData(Name)
        {
            Password = new PasswordProposition(hash, HashingAlgorithmId.SHA512, System.Text.Encoding.ASCII.GetBytes(Salt), SaltOrder.PasswordFirst),
            Paths = userDirs.Concat(groupDirs).Distinct(VirtualPathComparer.Instance).ToList()
        };

        return result;
    }

    private static FilezillaUser FromElement(XElement user, FilezillaGroup[] ftpGroups)
    {
        var groupName = user.GetOption("Group");
        var result = new FilezillaUser
        {
            Name = user.Attribute("Name")?.Value ?? throw new ArgumentException("Missing attribute 'Name'."),
            Enabled = user.GetBoolOption("Enabled"),
            PasswordHash = user.GetOption("Pass"),
            Salt = user.GetOption("Salt"),
            Group = ftpGroups.SingleOrDefault(p => p.Name == groupName),
            Permissions = user
                .XPathSelectElements("./Permissions/Permission")
                .Select(FilezillaPermission.FromElement)
                .ToList()
        };

        return result;
    }

    /// <summary>
    /// Make array of <see cref="FilezillaUser"/> based on XML "FileZilla Server.xml" deserialized to <see cref="XDocument"/>.
    /// </summary>
    public static FilezillaUser[] ReadUsers(XDocument xmlConfig)
    {
        var groups = FilezillaGroup.ReadGroups(xmlConfig);

        return xmlConfig
            .XPathSelectElements("//Users/User")
            .Select(x => FromElement(x, groups))
            .ToArray();
    }

    private class VirtualPathComparer : IEqualityComparer<RuntimeConfig.PathMapping>
    {
        public static VirtualPathComparer Instance { get; } = new();
        /// <summary>
        /// Mappings match on the exact, case-sensitive virtual path; physical path and rights are
        /// ignored.
        /// </summary>
        public bool Equals(RuntimeConfig.PathMapping? x, RuntimeConfig.PathMapping? y) => string.Equals(x?.VirtualPath, y?.VirtualPath, StringComparison.Ordinal);
        public int GetHashCode(RuntimeConfig.PathMapping obj) => obj.VirtualPath.GetHashCode();
    }
}

internal static class FilezillaXmlExtensions
{
    private static XElement? FindOption(XElement elm, string name) => elm.XPathSelectElement("./Option[@Name=\"" + name + "\"]");
    public static bool GetBoolOption(this XElement elm, string name, bool? defaultValue = null)
    {
        var option = FindOption(elm, name);
        if (option == null)
        {
            if (!defaultValue.HasValue)
                throw new KeyNotFoundException($"Element {name} was not found in {elm}");
            else
                return defaultValue.Value;
        }

        // Surrounding whitespace is trimmed and only "1" or "0" is accepted; any other value
        // throws instead of being read as false.
        return option.Value.Trim() switch
        {
            "1" => true,
            "0" => false,
            _ => throw new ArgumentException("Unsupported option value - " + option.Value)
        };
    }

    public static string? GetOption(this XElement elm, string name) => FindOption(elm, name)?.Value;
}
