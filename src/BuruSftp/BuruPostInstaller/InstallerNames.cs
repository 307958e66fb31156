using System.Net;

namespace ojxzz;

/// <summary>Service names of the server and the web administration.</summary>
public static class nvrct
{
    public const string qjvtn = "RebexBuruSftp";
    public const string fmrlu = "RebexBuruSftpWA";
}

/// <summary>Arguments a registered service starts its program with.</summary>
public static class kreff
{
    public const string fhrid = "run --service";
}

/// <summary>Default listening addresses of the server and the web administration.</summary>
public static class ugfqa
{
    public static readonly IPAddress[] dhnah = { IPAddress.Any };
    public static readonly string[] arkxh = { "localhost" };
}

public static class diwoz
{
    public static TResult[] ztiie<TSource, TResult>(IEnumerable<TSource> source, Func<TSource, TResult> selector) => source.Select(selector).ToArray();
}

public static class dioth
{
    /// <summary>Null for a null or empty string.</summary>
    public static string? fxmui(string? value) => string.IsNullOrEmpty(value) ? null : value;
}
