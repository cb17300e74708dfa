namespace Hint.Common;

/// <summary>
/// A Result that carries a value on success; a failed result holds the type's default.
/// </summary>
public sealed class Result<T> : Result
{
    public T Value { get; }

    private Result(bool isSuccess, T value, AppError error)
        : base(isSuccess, error)
    {
        Value = value;
    }

    public static Result<T> Success(T value) =>
        new(true, value, AppError.None);

    public static new Result<T> Fail(AppError error) =>
        new(false, default!, error);
}
