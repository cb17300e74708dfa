/*
 * Keeps a session in the preferences file with only the token encrypted: SaveAsync protects the
 * token before handing the record over, and LoadAsync reads it back, trims the URLs and unprotects
 * the token. Every method catches any exception, logs a warning and returns a StorageFailed result
 * instead of throwing, so callers branch on the Result.
 */
using Hint.Common.Preferences.Storage.Local;
using Hint.Common.Security.Protection;
using Microsoft.Extensions.Logging;

namespace Hint.Common.Security.Session;

public sealed class ProtectedFileSessionStore : ISessionStore
{
    private readonly IPrefsFileDataProvider _prefsFileDataProvider;
    private readonly ISecretProtector _protector;
    private readonly ILogger<ProtectedFileSessionStore> _logger;

    public ProtectedFileSessionStore(
        IPrefsFileDataProvider prefsFileDataProvider,
        ISecretProtector protector,
        ILogger<ProtectedFileSessionStore> logger)
    {
        _prefsFileDataProvider = prefsFileDataProvider;
        _protector = protector;
        _logger = logger;
    }

    public async Task<Result<StoredSessionData?>> LoadAsync(CancellationToken cancellationToken)
    {
        try
        {
            var stored = await _prefsFileDataProvider
                .LoadProtectedTokenAsync(cancellationToken);

            // Having no saved record is a normal state, reported as success with null rather than
            // as a failure.
            if (stored is null)
                return Result<StoredSessionData?>.Success(null);

            var rest = stored.RestBaseUrl.Trim();
            var rtm = stored.RtmBaseUrl.Trim();
            var protectedToken = stored.TokenProtected;
            var appId = stored.AppId;

            // A record missing either URL or the token also counts as no session, so partial data
            // never reaches callers; AppId is not checked.
            if (string.IsNullOrWhiteSpace(rest) ||
                string.IsNullOrWhiteSpace(rtm) ||
                string.IsNullOrWhiteSpace(protectedToken))
            {
                return Result<StoredSessionData?>.Success(null);
            }

            // Unprotect throws if the keys changed or the stored text was altered; the catch below
            // turns that into StorageFailed.
            var token = _protector.Unprotect(protectedToken);
            var data = new StoredSessionData(rest, rtm, appId, token);

            return Result<StoredSessionData?>.Success(data);
        }
        catch (Exception ex)
        {
            // Cancellation is caught here too, so it also surfaces as a StorageFailed result.
            _logger.LogWarning(ex, "Failed to load token store");
            return Result<StoredSessionData?>.Fail(
                new AppError(AppErrorCode.StorageFailed, "Failed to load stored tokens", ex));
        }
    }

    public async Task<Result> SaveAsync(StoredSessionData data, CancellationToken cancellationToken)
    {
        try
        {
            // Only the token is encrypted; URLs and AppId are saved as given, without the trimming
            // LoadAsync applies.
            var protectedToken = _protector.Protect(data.Token);

            await _prefsFileDataProvider
                .SaveProtectedTokenAsync(
                    new PrefsSessionData(data.RestBaseUrl, data.RtmBaseUrl, data.AppId, protectedToken),
                    cancellationToken);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save token store");
            return Result.Fail(
                new AppError(AppErrorCode.StorageFailed, "Failed to save tokens", ex));
        }
    }

    public async Task<Result> ClearAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _prefsFileDataProvider.ClearProtectedTokenAsync(cancellationToken);
            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clear token store");
            return Result.Fail(
                new AppError(AppErrorCode.StorageFailed, "Failed to clear tokens", ex));
        }
    }
}
