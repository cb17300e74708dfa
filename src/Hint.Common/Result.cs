/*
 * Holds a success flag with its AppError and is built through the Success and Fail factories,
 * since the constructor is protected.
 */
namespace Hint.Common;

public class Result
{
    public bool IsSuccess { get; }
    public AppError Error { get; }

    protected Result(bool isSuccess, AppError error)
    {
        IsSuccess = isSuccess;
        Error = error;
    }

    public static Result Success() =>
        new(true, AppError.None);

    public static Result Fail(AppError error) =>
        new(false, error);

    /// <summary>
    /// A failure prints its code and message, such as "Fail: NetworkError timeout".
    /// </summary>
    public override string ToString() =>
        IsSuccess
            ? "Success"
            : $"Fail: {Error.Code} {Error.Message}";
}
