/*
 * Wraps the file-backed provider's CV stream fields in Result-returning calls that check input
 * before writing and tidy what they read. Each method forwards to one provider load or save. Any
 * exception from the provider, cancellation included, is logged as a warning and returned as a
 * failed Result instead of being thrown. Saves reject a blank mode or a non-positive number
 * without touching the file. Loads map missing, blank or non-positive values to null, or to false
 * for the fallback flag, so callers can tell unset from a stored value.
 */
using Hint.Common.Preferences.Storage.Local;
using Microsoft.Extensions.Logging;

namespace Hint.Common.Preferences.Storage;

/// <summary>
/// Stores non-secret CV stream preferences.
/// </summary>
public interface ICvStreamPreferenceStore
{
    Task<Result<string?>> LoadSelectedStreamModeAsync(CancellationToken cancellationToken);

    Task<Result> SaveSelectedStreamModeAsync(string mode, CancellationToken cancellationToken);

    Task<Result<bool>> LoadAllowRtspFallbackAsync(CancellationToken cancellationToken);

    Task<Result> SaveAllowRtspFallbackAsync(bool allowFallback, CancellationToken cancellationToken);

    Task<Result<int?>> LoadFpsAsync(CancellationToken cancellationToken);

    Task<Result> SaveFpsAsync(int fps, CancellationToken cancellationToken);

    Task<Result<int?>> LoadKeyframeIntervalAsync(CancellationToken cancellationToken);

    Task<Result> SaveKeyframeIntervalAsync(int keyframeInterval, CancellationToken cancellationToken);
}

/// <inheritdoc />
public sealed class CvStreamPreferenceStore : ICvStreamPreferenceStore
{
    /// <summary>
    /// Shared with the other stores through DI; every read and write of the preferences file made
    /// by this class goes through it.
    /// </summary>
    private readonly IPrefsFileDataProvider _prefsFileDataProvider;
    private readonly ILogger<CvStreamPreferenceStore> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="CvStreamPreferenceStore"/> class.
    /// </summary>
    public CvStreamPreferenceStore(IPrefsFileDataProvider prefsFileDataProvider, ILogger<CvStreamPreferenceStore> logger)
    {
        _prefsFileDataProvider = prefsFileDataProvider;
        _logger = logger;
    }

    public async Task<Result<string?>> LoadSelectedStreamModeAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Trims before the blank check, so ' abc ' comes back as 'abc' and '   ' as null; a
            // missing field or a missing file also gives null.
            var mode = (await _prefsFileDataProvider.LoadCvStreamModeAsync(cancellationToken))?.Trim();
            return string.IsNullOrWhiteSpace(mode)
                ? Result<string?>.Success(null)
                : Result<string?>.Success(mode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load CV stream mode preference");
            return Result<string?>.Fail(new AppError(AppErrorCode.ServiceError, "Failed to load CV stream mode preference", ex));
        }
    }

    public async Task<Result> SaveSelectedStreamModeAsync(string mode, CancellationToken cancellationToken)
    {
        try
        {
            // Blank input fails before the provider is called and outside the catch, so nothing is
            // written and nothing is logged.
            if (string.IsNullOrWhiteSpace(mode))
            {
                return Result.Fail(new AppError(AppErrorCode.ServiceError, "CV stream mode is empty"));
            }

            // Trimmed here and again inside the provider, so the stored value has no surrounding
            // whitespace either way.
            await _prefsFileDataProvider.SaveCvStreamModeAsync(mode.Trim(), cancellationToken);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save CV stream mode preference");
            return Result.Fail(new AppError(AppErrorCode.ServiceError, "Failed to save CV stream mode preference", ex));
        }
    }

    public async Task<Result<bool>> LoadAllowRtspFallbackAsync(CancellationToken cancellationToken)
    {
        try
        {
            var allowFallback = await _prefsFileDataProvider.LoadCvAllowRtspFallbackAsync(cancellationToken);

            // An unset flag, or no preferences file at all, reads as false, so fallback stays off
            // until true is saved.
            return Result<bool>.Success(allowFallback ?? false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load CV RTSP fallback preference");
            return Result<bool>.Fail(new AppError(AppErrorCode.ServiceError, "Failed to load CV RTSP fallback preference", ex));
        }
    }

    public async Task<Result> SaveAllowRtspFallbackAsync(bool allowFallback, CancellationToken cancellationToken)
    {
        try
        {
            // A bool needs no check; both true and false are written, so a stored false differs
            // from unset in the file even though both load as false.
            await _prefsFileDataProvider.SaveCvAllowRtspFallbackAsync(allowFallback, cancellationToken);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save CV RTSP fallback preference");
            return Result.Fail(new AppError(AppErrorCode.ServiceError, "Failed to save CV RTSP fallback preference", ex));
        }
    }

    public async Task<Result<int?>> LoadFpsAsync(CancellationToken cancellationToken)
    {
        try
        {
            var fps = await _prefsFileDataProvider.LoadCvStreamFpsAsync(cancellationToken);
            // The pattern is false for null, so only positive values pass: a stored 30 returns 30,
            // while 0, -5 or a missing value return null.
            return Result<int?>.Success(fps is > 0 ? fps : null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load CV stream FPS preference");
            return Result<int?>.Fail(new AppError(AppErrorCode.ServiceError, "Failed to load CV stream FPS preference", ex));
        }
    }

    public async Task<Result> SaveFpsAsync(int fps, CancellationToken cancellationToken)
    {
        try
        {
            // Zero and negative rates fail without writing, so the file only gets values that
            // LoadFpsAsync hands back unchanged.
            if (fps <= 0)
            {
                return Result.Fail(new AppError(AppErrorCode.ServiceError, "CV stream FPS must be positive"));
            }

            await _prefsFileDataProvider.SaveCvStreamFpsAsync(fps, cancellationToken);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save CV stream FPS preference");
            return Result.Fail(new AppError(AppErrorCode.ServiceError, "Failed to save CV stream FPS preference", ex));
        }
    }

    public async Task<Result<int?>> LoadKeyframeIntervalAsync(CancellationToken cancellationToken)
    {
        try
        {
            var keyframeInterval = await _prefsFileDataProvider.LoadCvStreamKeyframeIntervalAsync(cancellationToken);
            // Same filter as the FPS load: a stored 0 or a missing interval returns null, and a
            // stored 60 returns 60.
            return Result<int?>.Success(keyframeInterval is > 0 ? keyframeInterval : null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load CV stream keyframe preference");
            return Result<int?>.Fail(new AppError(AppErrorCode.ServiceError, "Failed to load CV stream keyframe preference", ex));
        }
    }

    public async Task<Result> SaveKeyframeIntervalAsync(int keyframeInterval, CancellationToken cancellationToken)
    {
        try
        {
            // Matches the load filter, so a saved interval is never one that the load would
            // discard.
            if (keyframeInterval <= 0)
            {
                return Result.Fail(new AppError(AppErrorCode.ServiceError, "CV stream keyframe interval must be positive"));
            }

            await _prefsFileDataProvider.SaveCvStreamKeyframeIntervalAsync(keyframeInterval, cancellationToken);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save CV stream keyframe preference");
            return Result.Fail(new AppError(AppErrorCode.ServiceError, "Failed to save CV stream keyframe preference", ex));
        }
    }
}
