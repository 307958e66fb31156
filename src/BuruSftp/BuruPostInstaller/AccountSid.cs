namespace Rebex.BuruSftp.BuruPostInstaller;

/// <summary>
/// An account of this machine (stands in for a Windows account SID): looked up in /etc/passwd.
/// </summary>
public sealed class AccountSid
{
    private AccountSid() { }

    public static bool TryLookup(string userName, out AccountSid sid)
    {
        sid = null;
        var name = userName.Trim();
        // DOMAIN\user and .\user name a local user here.
        name = name[(name.LastIndexOf('\\') + 1)..];
        if (!File.Exists("/etc/passwd")) return false;
        foreach (var line in File.ReadLines("/etc/passwd"))
        {
            var f = line.Split(':');
            if (f.Length > 2 && f[0] == name && int.TryParse(f[2], out _))
            {
                sid = new AccountSid();
                return true;
            }
        }
        return false;
    }
}
