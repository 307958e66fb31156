using Rebex.SftpServer;

namespace ojxzz;

public static partial class hdioo
{
    /// <summary>The exception as a user error whose message was already logged.</summary>
    public static Exception efcph(Exception e) => DomainException.Silent(e);
}
