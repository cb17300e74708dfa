/*
 * Checks and tidies the selected host around the shared file provider, turning any provider
 * exception into a logged, failed Result. A load maps a missing file, a missing field or a blank
 * host to null and trims anything else. A save rejects blank input and stores the trimmed host.
 */
using Hint.Common.Preferences.Storage.Local;
using Microsoft.Extensions.Logging;

namespace Hint.Common.Preferences.Storage;

/// <summary>
/// Stores selected server preference.
/// </summary>
public interface ISelectedServerPreferenceStore
{
    Task<Result<string?>> LoadSelectedHostAsync(CancellationToken cancellationToken);

    Task<Result> SaveSelectedHostAsync(string host, CancellationToken cancellationToken);
}

/// <inheritdoc />
public sealed class SelectedServerPreferenceStore : ISelectedServerPreferenceStore
{
    private readonly IPrefsFileDataProvider _prefsFileDataProvider;
    private readonly ILogger<SelectedServerPreferenceStore> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="SelectedServerPreferenceStore"/> class.
    /// </summary>
    public SelectedServerPreferenceStore(
        IPrefsFileDataProvider prefsFileDataProvider,
        ILogger<SelectedServerPreferenceStore> logger)
    {
        _prefsFileDataProvider = prefsFileDataProvider;
        _logger = logger;
    }

    public async Task<Result<string?>> LoadSelectedHostAsync(CancellationToken cancellationToken)
    {
        try
        {
            var host = await _prefsFileDataProvider.LoadSelectedHostAsync(cancellationToken);

            // '  ' gives null and ' abc ' gives 'abc'; the blank check runs on the raw value, so
            // trimming applies only to non-blank text.
            return string.IsNullOrWhiteSpace(host) 
                ? Result<string?>.Success(null) 
                : Result<string?>.Success(host.Trim());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load server preferences");
            return Result<string?>.Fail(new AppError(AppErrorCode.ServiceError, "Failed to load server preferences", ex));
        }
    }

    public async Task<Result> SaveSelectedHostAsync(string host, CancellationToken cancellationToken)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                // Unlike the language and CV stream stores, blank input here fails with
                // ValidationError rather than ServiceError. It returns before the provider is
                // called, so nothing is written or logged.
                return Result.Fail(new AppError(AppErrorCode.ValidationError, "Host is empty"));
            }

            // The provider's host save does not trim, so this trim is what keeps whitespace out of
            // the stored value.
            await _prefsFileDataProvider.SaveSelectedHostAsync(host.Trim(), cancellationToken);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save server preferences");
            return Result.Fail(new AppError(AppErrorCode.ServiceError, "Failed to save server preferences", ex));
        }
    }
}
