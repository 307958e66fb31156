using System.Xml.Linq;
using System.Xml.XPath;

namespace Rebex.SftpServer.ConsoleApp.Filezilla;

public class FilezillaGroup
{
    public required string Name { get; set; }

    public required FilezillaPermission[] Permissions { get; set; }

    public static FilezillaGroup FromElement(XElement element)
    {
        // A group without a Name attribute aborts the whole import instead of being skipped.
        return new FilezillaGroup
        {
            Name = element.Attribute("Name")?.Value
                    ?? throw new InvalidOperationException("Missing Name attribute."),
            Permissions = element.XPathSelectElements("./Permissions/Permission")
                .Select(FilezillaPermission.FromElement)
                .ToArray()
        };
    }

    public static FilezillaGroup[] ReadGroups(XDocument document)
    {
        // Only groups in a Groups element are matched, and each becomes one entry that users later
        // find by exact name.
        return document.XPathSelectElements("//Groups/Group")
            .Select(FromElement)
            .ToArray();
    }
}
