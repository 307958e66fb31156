/*
 * Turns a FileZilla Permission element into virtual-to-physical path mappings with coarse access
 * rights. FromElement reads the aliases, the Dir attribute and the boolean options, and
 * ToPathMappings later expands the result into one mapping per alias for a given user.
 */
using System.Xml.Linq;
using System.Xml.XPath;
using Rebex.SftpServer.Config;

namespace Rebex.SftpServer.ConsoleApp.Filezilla;

public class FilezillaPermission
{
    public required string[] Aliases { get; set; }

    public FileAccessRights AccessRights { get; set; }

    public required string PhysicalPath { get; set; }

    public RuntimeConfig.PathMapping[] ToPathMappings(string username, bool fillUsername)
    {
        // The ":u" placeholder is replaced only when fillUsername is set, in both paths; for
        // example, "/home/:u" for user bob becomes "/home/bob".
        string Optional(string s) => fillUsername ? s.Replace(":u", username) : s;

        return Aliases.Select(vp => new RuntimeConfig.PathMapping
        {
            FileAccess = AccessRights,
            PhysicalPath = Optional(PhysicalPath),
            VirtualPath = Optional(vp)
        }).ToArray();
    }

    public static FilezillaPermission FromElement(XElement elm)
    {
        var aliases = elm
            .XPathSelectElements("./Aliases/Alias")
            .Select(el => el.Value)
            .ToArray();

        return new FilezillaPermission
        {
            Aliases = aliases.Length == 0 ? ["/"] : aliases,
            PhysicalPath = elm.Attribute("Dir")?.Value ?? throw new InvalidOperationException("Missing attribute 'Dir'."),
            AccessRights = GetAccessRights(elm),
        };
    }

    private static FileAccessRights GetAccessRights(XElement user)
    {
        // Each enum member is looked up as an Option of the same name, and absent options are read
        // as false. FileDelete and DirDelete map to delete, FileRead and DirList to read,
        // FileWrite and DirCreate to write, and anything else adds nothing.
        return Enum.GetValues(typeof(FilezillaDirectoryPermission))
            .Cast<FilezillaDirectoryPermission>()
            .Select(p => user.GetBoolOption(p.ToString(), false) ? p : default)
            .Aggregate(FileAccessRights.None, (current, r) =>
            {
                return r switch
                {
                    FilezillaDirectoryPermission.FileDelete => current | FileAccessRights.delete,
                    FilezillaDirectoryPermission.DirDelete => current | FileAccessRights.delete,
                    FilezillaDirectoryPermission.FileRead => current | FileAccessRights.read,
                    FilezillaDirectoryPermission.DirList => current | FileAccessRights.read,
                    FilezillaDirectoryPermission.FileWrite => current | FileAccessRights.write,
                    FilezillaDirectoryPermission.DirCreate => current | FileAccessRights.write,
                    _ => current
                };
            });
    }
}
