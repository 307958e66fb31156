namespace Rebex.SftpServer.Terminal;

/// <summary>
/// A value or the message of a failure.
/// </summary>
public readonly struct Result<T>
{
    private readonly T? value;
    private readonly string? error;

    private Result(T? value, string? error, bool isOk)
    {
        this.value = value;
        this.error = error;
        IsOk = isOk;
    }

    public bool IsOk { get; }

    public static Result<T> Ok(T value) => new(value, null, true);

    public static Result<T> Failure(string error) => new(default, error, false);

    public static implicit operator Result<T>(T value) => Ok(value);

    public Result<TOut> Map<TOut>(Func<T, TOut> map) => IsOk ? Result<TOut>.Ok(map(value!)) : Result<TOut>.Failure(error!);

    public T? Unwrap(T? fallback) => IsOk ? value : fallback;

    public string? UnwrapErr(string? fallback) => IsOk ? fallback : error;
}
