/*
 * Init-only settings with defaults; a blank host, out-of-range port or non-positive timeout or
 * interval is replaced by the consumers' normalizing helpers.
 */
namespace Hint.Common.Ntp;

public sealed class NtpTimeSyncOptions
{
    public string Host { get; init; } = "ntp.ubuntu.com";

    public int Port { get; init; } = 123;

    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(1);

    public TimeSpan RefreshInterval { get; init; } = TimeSpan.FromMinutes(5);

    public TimeSpan RetryInterval { get; init; } = TimeSpan.FromSeconds(30);
}
