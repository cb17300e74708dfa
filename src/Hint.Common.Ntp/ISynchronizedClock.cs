/*
 * Contract for a clock that reports UTC and can be synchronized on demand.
 */
namespace Hint.Common.Ntp;

public interface ISynchronizedClock
{
    DateTimeOffset UtcNow { get; }

    Task<NtpTimeSyncResult> EnsureSynchronizedAsync(CancellationToken cancellationToken);
}
