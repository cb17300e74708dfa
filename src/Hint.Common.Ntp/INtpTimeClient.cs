/*
 * Contract for one query against an NTP time server.
 */
namespace Hint.Common.Ntp;

public interface INtpTimeClient
{
    Task<NtpTimeSyncResult> QueryAsync(CancellationToken cancellationToken);
}
