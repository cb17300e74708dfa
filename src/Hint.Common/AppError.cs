/*
 * Defines error codes and an immutable error record that pairs a code, a message and an optional
 * exception.
 */
namespace Hint.Common;

public enum AppErrorCode
{
    None = 0,
    InvalidHost,
    InvalidCredentials,
    NotLoggedIn,
    InvalidToken,
    NetworkError,
    ServerError,
    Unexpected,
    RtmSendFailed,
    RtmConnectionFailed,
    OperationFailed,
    ServiceError,
    ValidationError,
    StorageFailed,
}

public sealed record AppError(
    AppErrorCode Code,
    string Message,
    Exception? Exception = null)
{
    /// <summary>
    /// Shared no-error value with an empty message, which Result uses for every success.
    /// </summary>
    public static readonly AppError None =
        new(AppErrorCode.None, string.Empty);
}
