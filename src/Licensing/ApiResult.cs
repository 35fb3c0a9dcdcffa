namespace QSnapCraft.Licensing;

/// <summary>A pay-service call's value, or the user-facing reason it failed.</summary>
public sealed class ApiResult<T>
{
    private ApiResult(bool ok, T value, string error)
    {
        Ok = ok;
        Value = value;
        Error = error;
    }

    public bool Ok { get; }

    /// <summary>Set only when <see cref="Ok"/>.</summary>
    public T Value { get; }

    public string Error { get; }

    public static ApiResult<T> Succeed(T value) => new(true, value, string.Empty);

    public static ApiResult<T> Fail(string error) => new(false, default!, error);
}
