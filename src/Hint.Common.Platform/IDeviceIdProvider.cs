namespace Hint.Common.Platform;

/// <summary>
///     Defines a contract for providing a unique, anonymous, and stable device identifier (fingerprint).
///     The identifier remains identical across application restarts, OS reboots, network changes, and the user being offline.
///     Abstracts Windows-native WMI queries and fallback registry queries.
/// </summary>
public interface IDeviceIdProvider
{
    /// <summary>
    ///     Asynchronously retrieves or generates a stable, anonymous SHA-256 hex hardware fingerprint.
    /// </summary>
    /// <param name="cancellationToken">A token to observe while waiting for the task to complete.</param>
    /// <returns>
    ///     A <see cref="Task" /> representing the asynchronous operation. The task result contains a hexadecimal
    ///     string of exactly 32 lowercase characters (truncated SHA-256 of deterministic hardware values).
    /// </returns>
    Task<string> GetDeviceIdAsync(CancellationToken cancellationToken);
}
