using System.Net;

namespace Rebex.BuruSftp.BuruPostInstaller;

/// <summary>Service names of the server and the web administration.</summary>
public static class ServiceNames
{
    public const string Sftp = "RebexBuruSftp";
    public const string WebAdmin = "RebexBuruSftpWA";
}

/// <summary>Arguments a registered service starts its program with.</summary>
public static class ServiceArguments
{
    public const string Run = "run --service";
}

/// <summary>Default listening addresses of the server and the web administration.</summary>
public static class DefaultAddresses
{
    public static readonly IPAddress[] Sftp = { IPAddress.Any };
    public static readonly string[] WebAdmin = { "localhost" };
}

public static class Strings
{
    /// <summary>Null for a null or empty string.</summary>
    public static string? NullIfEmpty(string? value) => string.IsNullOrEmpty(value) ? null : value;
}
