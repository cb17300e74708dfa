/*
 * Checks and tidies the language preference around the shared file provider, turning provider
 * exceptions into logged, failed Results. Loading treats a missing file, a missing field or a
 * whitespace-only value as null and otherwise trims the stored text. Saving rejects blank input
 * before any file access and stores the trimmed value.
 */
using Hint.Common.Preferences.Storage.Local;
using Microsoft.Extensions.Logging;

namespace Hint.Common.Preferences.Storage;

/// <summary>
/// Stores language preference.
/// </summary>
public interface ILanguagePreferenceStore
{
    Task<Result<string?>> LoadLanguageAsync(CancellationToken cancellationToken);

    Task<Result> SaveLanguageAsync(string language, CancellationToken cancellationToken);
}

/// <inheritdoc />
public sealed class LanguagePreferenceStore : ILanguagePreferenceStore
{
    private readonly IPrefsFileDataProvider _prefsFileDataProvider;
    private readonly ILogger<LanguagePreferenceStore> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="LanguagePreferenceStore"/> class.
    /// </summary>
    public LanguagePreferenceStore(
        IPrefsFileDataProvider prefsFileDataProvider,
        ILogger<LanguagePreferenceStore> logger)
    {
        _prefsFileDataProvider = prefsFileDataProvider;
        _logger = logger;
    }

    public async Task<Result<string?>> LoadLanguageAsync(CancellationToken cancellationToken)
    {
        try
        {
            var language = await _prefsFileDataProvider.LoadLanguageAsync(cancellationToken);

            // The blank check runs on the raw value and trimming happens only on the non-blank
            // branch, so '  ' gives null and ' abc ' gives 'abc'.
            return string.IsNullOrWhiteSpace(language)
                ? Result<string?>.Success(null) 
                : Result<string?>.Success(language.Trim());
        }
        catch (Exception ex)
        {
            // Catches every exception, cancellation included, so a canceled load also arrives as a
            // failed Result.
            _logger.LogWarning(ex, "Failed to load language preferences");
            return Result<string?>.Fail(new AppError(AppErrorCode.ServiceError, "Failed to load language preferences", ex));
        }
    }

    public async Task<Result> SaveLanguageAsync(string language, CancellationToken cancellationToken)
    {
        try
        {
            // Returns a failed Result with ServiceError for blank input; because it returns inside
            // the try, nothing is logged.
            if (string.IsNullOrWhiteSpace(language))
            {
                return Result.Fail(new AppError(AppErrorCode.ServiceError, "Language is empty"));
            }

            await _prefsFileDataProvider.SaveLanguageAsync(language.Trim(), cancellationToken);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save language preferences");
            return Result.Fail(new AppError(AppErrorCode.ServiceError, "Failed to save language preferences", ex));
        }
    }
}
