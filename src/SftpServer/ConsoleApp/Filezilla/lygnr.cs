using System.Xml.Linq;
using System.Xml.XPath;
using Rebex.Security.Cryptography;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.ConsoleApp;

namespace Rebex.SftpServer.ConsoleApp.Filezilla;

public class lygnr
{
    public bool ngokj { get; set; }

    public hcviv? xqxku { get; set; }

    public required string ktznu { get; set; }

    public string? wfsyo { get; set; }

    public IList<atbnn>? qcbyn { get; set; }

    public string? rpaih { get; set; }

    public pnmbt rtioe()
    {
        ArgumentNullException.ThrowIfNull(qcbyn, "Permissions");
        ArgumentNullException.ThrowIfNull(wfsyo, "Pass");

        var groupDirs = xqxku?.bqcih.SelectMany(p => p.rtrpx(ktznu, true))
            ?? Enumerable.Empty<RuntimeConfig.PathMapping>();

        var userDirs = qcbyn
            .SelectMany(p => p.rtrpx(ktznu, false));

        // The stored password must be a 128-character hex string, which is 64 bytes, the size of a
        // SHA-512 digest.
        if (wfsyo.Length != 128)
            throw new NotSupportedException("Password is not SHA-512.");

        // Each pair of hex characters becomes one byte, for example "ff" gives 255, and a non-hex
        // pair throws FormatException.
        var hash = Enumerable.Range(0, wfsyo.Length / 2)
            .Select(p => byte.Parse(wfsyo.Substring(p * 2, 2), System.Globalization.NumberStyles.HexNumber))
            .ToArray();

        var result = new pnmbt(ktznu)
        {
            nplzt = new ihxkz(hash, HashingAlgorithmId.SHA512, System.Text.Encoding.ASCII.GetBytes(rpaih), SaltOrder.PasswordFirst),
            ayetd = userDirs.Concat(groupDirs).Distinct(VirtualPathComparer.Instance).ToList()
        };

        return result;
    }

    private static lygnr FromElement(XElement user, hcviv[] ftpGroups)
    {
        var groupName = user.lyjnb("Group");
        var result = new lygnr
        {
            ktznu = user.Attribute("Name")?.Value ?? throw new ArgumentException("Missing attribute 'Name'."),
            ngokj = user.aamnk("Enabled"),
            wfsyo = user.lyjnb("Pass"),
            rpaih = user.lyjnb("Salt"),
            xqxku = ftpGroups.SingleOrDefault(p => p.sccfv == groupName),
            qcbyn = user
                .XPathSelectElements("./Permissions/Permission")
                .Select(atbnn.hqjsd)
                .ToList()
        };

        return result;
    }

    /// <summary>
    /// Make array of <see cref="lygnr"/> based on XML "FileZilla Server.xml" deserialized to <see cref="XDocument"/>.
    /// </summary>
    public static lygnr[] eqrhf(XDocument xmlConfig)
    {
        var groups = hcviv.jjwzg(xmlConfig);

        return xmlConfig
            .XPathSelectElements("//Users/User")
            .Select(x => FromElement(x, groups))
            .ToArray();
    }

    private class VirtualPathComparer : IEqualityComparer<RuntimeConfig.PathMapping>
    {
        public static VirtualPathComparer Instance { get; } = new();
        public bool Equals(RuntimeConfig.PathMapping? x, RuntimeConfig.PathMapping? y) => string.Equals(x?.VirtualPath, y?.VirtualPath, StringComparison.Ordinal);
        /// <summary>
        /// Equality is ordinal on VirtualPath, so paths that differ only in letter case stay as
        /// separate mappings.
        /// </summary>
        public int GetHashCode(RuntimeConfig.PathMapping obj) => obj.VirtualPath.GetHashCode();
    }
}

internal static class wwnlh
{
    private static XElement? FindOption(XElement elm, string name) => elm.XPathSelectElement("./Option[@Name=\"" + name + "\"]");
    public static bool aamnk(this XElement elm, string name, bool? defu = null)
    {
        var option = FindOption(elm, name);
        if (option == null)
        {
            if (!defu.HasValue)
                throw new KeyNotFoundException($"Element {name} was not found in {elm}");
            else
                return defu.Value;
        }

        // Only "1" or "0", ignoring surrounding whitespace, are accepted; any other value throws.
        return option.Value.Trim() switch
        {
            "1" => true,
            "0" => false,
            _ => throw new ArgumentException("Unsupported option value - " + option.Value)
        };
    }

    public static string? lyjnb(this XElement elm, string name) => FindOption(elm, name)?.Value;
}
