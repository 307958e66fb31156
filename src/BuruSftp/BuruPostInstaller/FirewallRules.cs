using System.Net;
using DasMulli.Win32.ServiceUtils;

namespace Rebex.BuruSftp.BuruPostInstaller;

/// <summary>
/// Firewall rules (stands in for the Windows firewall): a rule is recorded in firewall-rules.txt beside the
/// service registrations, one line per rule, not applied.
/// </summary>
public static class FirewallRules
{
    public static string RulesFile => Path.Combine(Path.GetDirectoryName(Win32ServiceManager.RegistryFile)!, "firewall-rules.txt");

    /// <summary>Adds or replaces the rule allowing inbound TCP to the program on the endpoints.</summary>
    public static void AddInboundRule(string name, string program, IEnumerable<IPEndPoint> endpoints)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RulesFile)!);
        var rules = File.Exists(RulesFile) ? File.ReadAllLines(RulesFile).Where(l => !l.StartsWith(name + "\t")) : Enumerable.Empty<string>();
        var rule = string.Join('\t', name, program, "TCP", string.Join(',', endpoints.Select(e => e.ToString())));
        File.WriteAllLines(RulesFile, rules.Append(rule));
    }
}
