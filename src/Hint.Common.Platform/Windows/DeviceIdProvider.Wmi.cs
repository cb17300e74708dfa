using System.Management;
using Microsoft.Extensions.Logging;

namespace Hint.Common.Platform.Windows;

public sealed partial class DeviceIdProvider
{
    /// <summary>
    ///     Reads one WMI property: the first non-blank value of that property over the class's
    ///     objects, or null when there is none or the query fails.
    /// </summary>
    private string? TryQueryWmi(string className, string propertyName, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {className}");
            using var results = searcher.Get();
            foreach (var item in results)
            {
                var value = item[propertyName]?.ToString()?.Trim();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "WMI query for {ClassName}.{PropertyName} failed", className, propertyName);
        }

        return null;
    }
}
