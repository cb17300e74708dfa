/*
 * Keeps a UTC clock that, after a successful NTP query, runs from the corrected server time plus
 * monotonic Stopwatch elapsed time instead of the system clock. EnsureSynchronizedAsync answers
 * from cached state while the refresh or retry interval is still running. Otherwise it lets one
 * caller at a time query through SynchronizeCoreAsync, which stamps the attempt and rebases the
 * clock. Every mutable field is touched only under _stateLock, while _syncLock only keeps queries
 * from overlapping.
 */
using System.Diagnostics;

namespace Hint.Common.Ntp;

public sealed class NtpSynchronizedClock : ISynchronizedClock
{
    private readonly INtpTimeClient _client;
    private readonly NtpTimeSyncOptions _options;
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    private readonly object _stateLock = new();

    /// <summary>
    /// The current time is _baseUtc plus the Stopwatch time elapsed since _baseStopwatchTimestamp,
    /// and both are set together on each success.
    /// </summary>
    private DateTimeOffset _baseUtc;
    private long _baseStopwatchTimestamp;
    private TimeSpan _offset;
    private TimeSpan _lastRoundTripDelay;
    /// <summary>
    /// Zero means never attempted, which TryCreateCachedResult treats as an infinitely old attempt.
    /// </summary>
    private long _lastAttemptStopwatchTimestamp;
    private string? _lastErrorMessage;
    private bool _isSynchronized;

    public NtpSynchronizedClock(INtpTimeClient client, NtpTimeSyncOptions options)
    {
        _client = client;
        _options = options;
    }

    public DateTimeOffset UtcNow
    {
        get
        {
            lock (_stateLock)
            {
                if (!_isSynchronized)
                    return DateTimeOffset.UtcNow;

                return _baseUtc + Stopwatch.GetElapsedTime(_baseStopwatchTimestamp);
            }
        }
    }

    public async Task<NtpTimeSyncResult> EnsureSynchronizedAsync(CancellationToken cancellationToken)
    {
        if (TryCreateCachedResult(out var cachedResult))
            return cachedResult;

        await _syncLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again because a sync may have finished while this caller waited on the
            // semaphore.
            if (TryCreateCachedResult(out cachedResult))
                return cachedResult;

            return await SynchronizeCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _syncLock.Release();
        }
    }

    private async Task<NtpTimeSyncResult> SynchronizeCoreAsync(CancellationToken cancellationToken)
    {
        // Stamped before the query, so a failed attempt also starts the retry interval.
        MarkAttempt();
        var result = await _client.QueryAsync(cancellationToken).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            // A failure only stores the message; an earlier base and _isSynchronized stay, so a
            // previously synced clock keeps running.
            lock (_stateLock)
            {
                _lastErrorMessage = result.ErrorMessage;
            }

            return result;
        }

        var completedTimestamp = Stopwatch.GetTimestamp();
        lock (_stateLock)
        {
            var currentUtc = _isSynchronized
                ? _baseUtc + Stopwatch.GetElapsedTime(_baseStopwatchTimestamp)
                : result.CorrectedUtc;
            // The clock never moves backwards: if the running clock reads 12:00:05 and NTP says
            // 12:00:03, the base stays 12:00:05 with a new Stopwatch anchor.
            var normalizedUtc = result.CorrectedUtc < currentUtc ? currentUtc : result.CorrectedUtc;

            _baseUtc = normalizedUtc;
            _baseStopwatchTimestamp = completedTimestamp;
            _offset = result.Offset;
            _lastRoundTripDelay = result.RoundTripDelay;
            _lastErrorMessage = null;
            _isSynchronized = true;
        }

        return result;
    }

    private void MarkAttempt()
    {
        lock (_stateLock)
        {
            _lastAttemptStopwatchTimestamp = Stopwatch.GetTimestamp();
        }
    }

    private bool TryCreateCachedResult(out NtpTimeSyncResult result)
    {
        lock (_stateLock)
        {
            var localUtc = DateTimeOffset.UtcNow;
            var timeSinceLastAttempt = _lastAttemptStopwatchTimestamp == 0
                ? TimeSpan.MaxValue
                : Stopwatch.GetElapsedTime(_lastAttemptStopwatchTimestamp);

            if (_isSynchronized)
            {
                var elapsedSinceSync = Stopwatch.GetElapsedTime(_baseStopwatchTimestamp);
                // While synced, a cached success is served if the last success is within
                // RefreshInterval or the last attempt is within RetryInterval, so a failing
                // refresh is not retried on every call.
                if (elapsedSinceSync < NormalizeInterval(_options.RefreshInterval, TimeSpan.FromMinutes(5)) ||
                    timeSinceLastAttempt < NormalizeInterval(_options.RetryInterval, TimeSpan.FromSeconds(30)))
                {
                    result = NtpTimeSyncResult.Success(
                        NormalizeHost(_options.Host),
                        _baseUtc + elapsedSinceSync,
                        _offset,
                        _lastRoundTripDelay,
                        fromCache: true);
                    return true;
                }
            }
            else if (timeSinceLastAttempt < NormalizeInterval(_options.RetryInterval, TimeSpan.FromSeconds(30)))
            {
                result = NtpTimeSyncResult.Failure(
                    NormalizeHost(_options.Host),
                    localUtc,
                    _lastErrorMessage ?? "NTP sync was not attempted yet.");
                return true;
            }

            // False sends the caller on to a real query, which discards this out value.
            result = NtpTimeSyncResult.Failure(NormalizeHost(_options.Host), localUtc, string.Empty);
            return false;
        }
    }

    private static string NormalizeHost(string host)
    {
        return string.IsNullOrWhiteSpace(host)
            ? "ntp.ubuntu.com"
            : host.Trim();
    }

    /// <summary>
    /// Non-positive settings fall back; for example, a zero RefreshInterval becomes five minutes.
    /// </summary>
    private static TimeSpan NormalizeInterval(TimeSpan value, TimeSpan fallback)
    {
        return value > TimeSpan.Zero ? value : fallback;
    }
}
