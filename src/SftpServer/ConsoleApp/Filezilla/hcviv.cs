using System.Xml.Linq;
using System.Xml.XPath;

namespace Rebex.SftpServer.ConsoleApp.Filezilla;

public class hcviv
{
    public required string sccfv { get; set; }

    public required atbnn[] bqcih { get; set; }

    public static hcviv dzezk(XElement element)
    {
        // A group without a Name attribute aborts the whole import instead of being skipped.
        var result = new hcviv
        {
            sccfv = element.Attribute("Name")?.Value
                    ?? throw new InvalidOperationException("Missing Name attribute."),
            bqcih = element.XPathSelectElements("./Permissions/Permission")
                .Select(atbnn.hqjsd)
                .ToArray()
        };

        return result;
    }

    public static hcviv[] jjwzg(XDocument document)
    {
        // Only groups in a Groups element are matched, and each becomes one entry that users later
        // find by exact name.
        return document.XPathSelectElements("//Groups/Group")
            .Select(dzezk)
            .ToArray();
    }
}
