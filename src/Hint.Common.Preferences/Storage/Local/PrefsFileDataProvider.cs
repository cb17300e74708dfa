/*
 * Persists all local preferences and a protected session token as one indented JSON file,
 * prefs.json, in a folder under the user's application-data directory. Every public method takes
 * the same one-slot semaphore. It then either reads the whole file, or reads it, changes one or
 * more fields and writes the whole object back, so saving one field keeps all the others. Writes
 * go to a temporary file first and then replace prefs.json. Clearing the token deletes the file
 * outright when no other preference remains set. Exceptions from file access or JSON parsing are
 * not caught here and reach the caller.
 */
using System.Text.Json;

namespace Hint.Common.Preferences.Storage.Local;

/// <summary>
/// Shape of prefs.json. With no naming policy, each property name is its JSON key, so renaming a
/// property leaves existing values under the old key unread. Every field is nullable, so a missing
/// key reads as unset.
/// </summary>
internal sealed class PrefsFileData
{
    public string? SelectedHost { get; set; }

    public string? CvStreamMode { get; set; }

    public bool? CvAllowRtspFallback { get; set; }

    public int? CvStreamFps { get; set; }

    public int? CvStreamKeyframeInterval { get; set; }

    public string? Language { get; set; }

    public string? RestBaseUrl { get; set; }

    public string? RtmBaseUrl { get; set; }

    public int? AppId { get; set; }

    /// <summary>
    /// Stored and returned exactly as the caller passes it; this class does not transform it.
    /// </summary>
    public string? TokenProtected { get; set; }
}

/// <summary>
/// File-backed local preferences data provider.
/// Stores non-secret settings and optionally protected token payload.
/// </summary>
public interface IPrefsFileDataProvider
{
    Task<string?> LoadSelectedHostAsync(CancellationToken cancellationToken);

    Task SaveSelectedHostAsync(string host, CancellationToken cancellationToken);

    Task<string?> LoadCvStreamModeAsync(CancellationToken cancellationToken);

    Task SaveCvStreamModeAsync(string mode, CancellationToken cancellationToken);

    Task<bool?> LoadCvAllowRtspFallbackAsync(CancellationToken cancellationToken);

    Task SaveCvAllowRtspFallbackAsync(bool allowFallback, CancellationToken cancellationToken);

    Task<int?> LoadCvStreamFpsAsync(CancellationToken cancellationToken);

    Task SaveCvStreamFpsAsync(int fps, CancellationToken cancellationToken);

    Task<int?> LoadCvStreamKeyframeIntervalAsync(CancellationToken cancellationToken);

    Task SaveCvStreamKeyframeIntervalAsync(int keyframeInterval, CancellationToken cancellationToken);

    Task<string?> LoadLanguageAsync(CancellationToken cancellationToken);

    Task SaveLanguageAsync(string language, CancellationToken cancellationToken);

    Task<PrefsSessionData?> LoadProtectedTokenAsync(CancellationToken cancellationToken);

    Task SaveProtectedTokenAsync(PrefsSessionData sessionData, CancellationToken cancellationToken);

    Task ClearProtectedTokenAsync(CancellationToken cancellationToken);
}

/// <inheritdoc />
public sealed class PrefsFileDataProvider : IPrefsFileDataProvider
{
    /// <summary>
    /// Used only for writing; ReadPrefsAsync deserializes with default options, which match the
    /// same property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// One permit makes each public method exclusive within this instance, so two read-modify-write
    /// saves cannot interleave and drop each other's change; DI registers a single instance, so all
    /// stores share this gate.
    /// </summary>
    private readonly SemaphoreSlim _sync = new(1, 1);
    private readonly string _filePath;

    public PrefsFileDataProvider()
    {
        // The folder name comes from AppDataLayout.BrandFolderName; the path is fixed here and
        // reused for every call.
        var appDataRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppDataLayout.BrandFolderName);

        // Creates the folder up front because SavePrefsAsync writes into it without creating it;
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(appDataRoot);

        _filePath = Path.Combine(appDataRoot, "prefs.json");
    }

    public async Task<string?> LoadSelectedHostAsync(CancellationToken cancellationToken)
    {
        // The wait sits before the try, so a wait canceled by the token throws without reaching
        // finally, and Release runs only for a permit that was actually taken.
        await _sync.WaitAsync(cancellationToken);

        try
        {
            var prefs = await ReadPrefsAsync(cancellationToken);
            // Null when the file is missing, empty or whitespace, as well as when the field is
            // unset.
            return prefs?.SelectedHost;
        }
        finally
        {
            _sync.Release();
        }
    }

    public async Task SaveSelectedHostAsync(string host, CancellationToken cancellationToken)
    {
        await _sync.WaitAsync(cancellationToken);

        try
        {
            // A missing or empty file starts from a fresh object, so the first save creates
            // prefs.json with only this field set.
            var prefs = await ReadPrefsAsync(cancellationToken) ?? new PrefsFileData();
            prefs.SelectedHost = host;
            await SavePrefsAsync(prefs, cancellationToken);
        }
        finally
        {
            _sync.Release();
        }
    }

    public async Task<string?> LoadCvStreamModeAsync(CancellationToken cancellationToken)
    {
        await _sync.WaitAsync(cancellationToken);

        try
        {
            var prefs = await ReadPrefsAsync(cancellationToken);
            return prefs?.CvStreamMode;
        }
        finally
        {
            _sync.Release();
        }
    }

    public async Task SaveCvStreamModeAsync(string mode, CancellationToken cancellationToken)
    {
        await _sync.WaitAsync(cancellationToken);

        try
        {
            var prefs = await ReadPrefsAsync(cancellationToken) ?? new PrefsFileData();
            // Trimmed here as well as in CvStreamPreferenceStore, so callers that use the provider
            // directly also store the mode without surrounding whitespace.
            prefs.CvStreamMode = mode.Trim();
            await SavePrefsAsync(prefs, cancellationToken);
        }
        finally
        {
            _sync.Release();
        }
    }

    public async Task<bool?> LoadCvAllowRtspFallbackAsync(CancellationToken cancellationToken)
    {
        await _sync.WaitAsync(cancellationToken);

        try
        {
            var prefs = await ReadPrefsAsync(cancellationToken);
            return prefs?.CvAllowRtspFallback;
        }
        finally
        {
            _sync.Release();
        }
    }

    public async Task SaveCvAllowRtspFallbackAsync(bool allowFallback, CancellationToken cancellationToken)
    {
        await _sync.WaitAsync(cancellationToken);

        try
        {
            var prefs = await ReadPrefsAsync(cancellationToken) ?? new PrefsFileData();
            prefs.CvAllowRtspFallback = allowFallback;
            await SavePrefsAsync(prefs, cancellationToken);
        }
        finally
        {
            _sync.Release();
        }
    }

    public async Task<int?> LoadCvStreamFpsAsync(CancellationToken cancellationToken)
    {
        await _sync.WaitAsync(cancellationToken);

        try
        {
            var prefs = await ReadPrefsAsync(cancellationToken);
            return prefs?.CvStreamFps;
        }
        finally
        {
            _sync.Release();
        }
    }

    public async Task SaveCvStreamFpsAsync(int fps, CancellationToken cancellationToken)
    {
        await _sync.WaitAsync(cancellationToken);

        try
        {
            var prefs = await ReadPrefsAsync(cancellationToken) ?? new PrefsFileData();
            prefs.CvStreamFps = fps;
            await SavePrefsAsync(prefs, cancellationToken);
        }
        finally
        {
            _sync.Release();
        }
    }

    public async Task<int?> LoadCvStreamKeyframeIntervalAsync(CancellationToken cancellationToken)
    {
        await _sync.WaitAsync(cancellationToken);

        try
        {
            var prefs = await ReadPrefsAsync(cancellationToken);
            return prefs?.CvStreamKeyframeInterval;
        }
        finally
        {
            _sync.Release();
        }
    }

    public async Task SaveCvStreamKeyframeIntervalAsync(int keyframeInterval, CancellationToken cancellationToken)
    {
        await _sync.WaitAsync(cancellationToken);

        try
        {
            var prefs = await ReadPrefsAsync(cancellationToken) ?? new PrefsFileData();
            prefs.CvStreamKeyframeInterval = keyframeInterval;
            await SavePrefsAsync(prefs, cancellationToken);
        }
        finally
        {
            _sync.Release();
        }
    }

    public async Task<string?> LoadLanguageAsync(CancellationToken cancellationToken)
    {
        await _sync.WaitAsync(cancellationToken);

        try
        {
            var prefs = await ReadPrefsAsync(cancellationToken);
            return prefs?.Language;
        }
        finally
        {
            _sync.Release();
        }
    }

    public async Task SaveLanguageAsync(string language, CancellationToken cancellationToken)
    {
        await _sync.WaitAsync(cancellationToken);

        try
        {
            var prefs = await ReadPrefsAsync(cancellationToken) ?? new PrefsFileData();
            prefs.Language = language.Trim();
            await SavePrefsAsync(prefs, cancellationToken);
        }
        finally
        {
            _sync.Release();
        }
    }

    public async Task<PrefsSessionData?> LoadProtectedTokenAsync(CancellationToken cancellationToken)
    {
        await _sync.WaitAsync(cancellationToken);

        try
        {
            var prefs = await ReadPrefsAsync(cancellationToken);
            // All four session fields must be present. If any string is blank or AppId is missing,
            // the method returns null rather than a partial record; an AppId of 0 still counts as
            // present.
            if (prefs == null
                || string.IsNullOrWhiteSpace(prefs.RestBaseUrl)
                || string.IsNullOrWhiteSpace(prefs.RtmBaseUrl)
                || string.IsNullOrWhiteSpace(prefs.TokenProtected)
                || !prefs.AppId.HasValue)
            {
                return null;
            }

            return new PrefsSessionData(
                RestBaseUrl: prefs.RestBaseUrl,
                RtmBaseUrl: prefs.RtmBaseUrl,
                AppId: prefs.AppId.Value,
                TokenProtected: prefs.TokenProtected);
        }
        finally
        {
            _sync.Release();
        }
    }

    public async Task SaveProtectedTokenAsync(PrefsSessionData sessionData, CancellationToken cancellationToken)
    {
        await _sync.WaitAsync(cancellationToken);

        try
        {
            // Only the four session fields are overwritten; host, language and CV settings read
            // from the file are written back unchanged.
            var prefs = await ReadPrefsAsync(cancellationToken) ?? new PrefsFileData();
            prefs.RestBaseUrl = sessionData.RestBaseUrl;
            prefs.RtmBaseUrl = sessionData.RtmBaseUrl;
            prefs.AppId = sessionData.AppId;
            prefs.TokenProtected = sessionData.TokenProtected;

            await SavePrefsAsync(prefs, cancellationToken);
        }
        finally
        {
            _sync.Release();
        }
    }

    public async Task ClearProtectedTokenAsync(CancellationToken cancellationToken)
    {
        await _sync.WaitAsync(cancellationToken);

        try
        {
            var prefs = await ReadPrefsAsync(cancellationToken);
            // With no file, or an empty one, there is nothing to clear, and nothing is written or
            // deleted.
            if (prefs == null)
            {
                return;
            }

            prefs.RestBaseUrl = null;
            prefs.RtmBaseUrl = null;
            prefs.AppId = null;
            prefs.TokenProtected = null;

            // Once the session fields are nulled, the file is deleted if every other preference is
            // unset or blank. For example, a file holding only a token and Language ' ' is
            // removed, while one that also has CvStreamFps 30 is rewritten without the token.
            if (string.IsNullOrWhiteSpace(prefs.SelectedHost)
                && string.IsNullOrWhiteSpace(prefs.CvStreamMode)
                && !prefs.CvAllowRtspFallback.HasValue
                && !prefs.CvStreamFps.HasValue
                && !prefs.CvStreamKeyframeInterval.HasValue
                && string.IsNullOrWhiteSpace(prefs.Language))
            {
                DeletePrefsFile();
            }
            else
            {
                await SavePrefsAsync(prefs, cancellationToken);
            }
        }
        finally
        {
            _sync.Release();
        }
    }

    /// <summary>
    /// Returns null for a missing file or one holding only whitespace. Invalid JSON makes
    /// Deserialize throw, and a file containing the literal null also yields null.
    /// </summary>
    private async Task<PrefsFileData?> ReadPrefsAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_filePath))
        {
            return null;
        }

        var json = await File.ReadAllTextAsync(_filePath, cancellationToken);
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        return JsonSerializer.Deserialize<PrefsFileData>(json);
    }

    private async Task SavePrefsAsync(PrefsFileData prefs, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(prefs, JsonOptions);
        // The temporary file sits next to prefs.json, so the move that follows stays within the
        // same folder.
        var tempFilePath = _filePath + ".tmp";

        await File.WriteAllTextAsync(tempFilePath, json, cancellationToken);
        // prefs.json is replaced only after the new content has been fully written, so a write
        // that fails partway leaves the previous file in place.
        File.Move(tempFilePath, _filePath, overwrite: true);
    }

    /// <summary>
    /// Called only from ClearProtectedTokenAsync, which already holds the semaphore.
    /// </summary>
    private void DeletePrefsFile()
    {
        if (File.Exists(_filePath))
        {
            File.Delete(_filePath);
        }
    }
}

/// <summary>
/// Non-secret persisted session metadata plus protected token payload.
/// </summary>
public sealed record PrefsSessionData(
    string RestBaseUrl,
    string RtmBaseUrl,
    int AppId,
    string TokenProtected);
