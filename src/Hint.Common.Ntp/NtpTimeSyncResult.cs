/*
 * Immutable outcome of a sync attempt, built through two factories. Success carries the corrected
 * time, offset and delay. Failure puts the local time in CorrectedUtc with zero offset and delay.
 * The factories set FromCache only through Success's fromCache argument, which
 * NtpSynchronizedClock passes for cached answers.
 */
namespace Hint.Common.Ntp;

public sealed record NtpTimeSyncResult(
    bool IsSuccess,
    string Host,
    DateTimeOffset CorrectedUtc,
    TimeSpan Offset,
    TimeSpan RoundTripDelay,
    string? ErrorMessage,
    bool FromCache)
{
    public static NtpTimeSyncResult Success(
        string host,
        DateTimeOffset correctedUtc,
        TimeSpan offset,
        TimeSpan roundTripDelay,
        bool fromCache = false)
    {
        return new NtpTimeSyncResult(
            true,
            host,
            correctedUtc,
            offset,
            roundTripDelay,
            null,
            fromCache);
    }

    public static NtpTimeSyncResult Failure(string host, DateTimeOffset localUtc, string? errorMessage)
    {
        return new NtpTimeSyncResult(
            false,
            host,
            localUtc,
            TimeSpan.Zero,
            TimeSpan.Zero,
            errorMessage,
            false);
    }
}
