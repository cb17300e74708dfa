using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Hint.Common.Platform.Windows;

/// <summary>
///     Windows device identifier provider.
///     Calculates a deterministic, anonymous, and stable device identifier
///     based purely on Windows hardware characteristics.
/// </summary>
public sealed partial class DeviceIdProvider : IDeviceIdProvider
{
    private readonly ILogger<DeviceIdProvider> _logger;
    private const string MachineGuidPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography";

    private const string MachineGuidName = "MachineGuid";

    public DeviceIdProvider(ILogger<DeviceIdProvider> logger)
    {
        _logger = logger;
    }
    /// <inheritdoc />
    public Task<string> GetDeviceIdAsync(CancellationToken cancellationToken)
    {
        // The queries run synchronously on the calling thread, and the returned task is already
        // complete.
        var rawHardwareId = BuildRawHardwareId(cancellationToken);

        if (string.IsNullOrWhiteSpace(rawHardwareId))
        {
            // Defensive fallback, for all edge cases (e.g. VMs, sandbox environments).
            _logger.LogWarning("Failed to read hardware identifiers. Falling back to MachineGuid.");
            // Reached only when all three hardware values are blank.
            rawHardwareId = TryGetMachineGuid();
        }

        // Throwing keeps a blank value from being hashed into one ID shared by every such machine.
        if (string.IsNullOrWhiteSpace(rawHardwareId))
        {
            _logger.LogError("Failed to read device identifiers and MachineGuid.");
            // We failed to read both hardware and MachineGuid.
            // We CANNOT return an empty string. The application needs a stable ID.
            throw new InvalidOperationException("Failed to read device identifiers and MachineGuid.");
        }

        // The first 16 of SHA-256's 32 bytes give 32 lowercase hex characters. Changing the
        // encoding, truncation or case changes all IDs.
        return Task.FromResult(HashToHex32(rawHardwareId));
    }

    /// <summary>
    ///     Builds a concatenated string of the device's hardware identifiers.
    /// </summary>
    private string BuildRawHardwareId(CancellationToken cancellationToken)
    {
        // We use a list with a fixed capacity of 3 (UUID, Serial, ProcessorID)
        // Capacity ensures zero resizing operations in the memory.
        var parts = new List<string>(3);

        // 1. The Motherboard / System UUID (The most stable component)
        var motherboardUuid = TryQueryWmi("Win32_ComputerSystemProduct", "UUID", cancellationToken);
        if (!string.IsNullOrWhiteSpace(motherboardUuid))
        {
            parts.Add(motherboardUuid);
        }

        // 2. The Baseboard Serial Number
        var baseboardSerial = TryQueryWmi("Win32_BaseBoard", "SerialNumber", cancellationToken);
        if (!string.IsNullOrWhiteSpace(baseboardSerial))
        {
            parts.Add(baseboardSerial);
        }

        // 3. The Processor ID
        var cpuId = TryQueryWmi("Win32_Processor", "ProcessorId", cancellationToken);
        if (!string.IsNullOrWhiteSpace(cpuId))
        {
            parts.Add(cpuId);
        }

        // Part order and the "|" separator feed the hash, so changing either changes every
        // device's ID. Unreadable parts are skipped, so a value that later becomes readable also
        // changes the ID. Null rather than empty signals that nothing was read.
        return parts.Count == 0 ? null : string.Join("|", parts);
    }

    private string TryGetMachineGuid()
    {
        try
        {
            // Returns the MachineGuid e.g. "a1b2c3d4-e5f6-7890-..." or null.
            var value = Registry.GetValue(MachineGuidPath, MachineGuidName, null);
            return value?.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to read MachineGuid from registry");
            return null;
        }
    }

    /// <summary>
    ///     Hashes the string using SHA256 and formats it as a 32-character hex string.
    /// </summary>
    private static string HashToHex32(string input)
    {
        // 1. Convert the raw string to a stable byte array
        var inputBytes = Encoding.UTF8.GetBytes(input);
        // 2. Compute the SHA256 hash (returns 32 bytes)
        var hashBytes = SHA256.HashData(inputBytes);
        // 3. Take the required 16 bytes (which yields exactly 32 hex characters) and format it as hex.
        return Convert.ToHexString(hashBytes.AsSpan(0, 16)).ToLowerInvariant();
    }
}
