// Stand-in for Windows' WMI (System.Management) off Windows: only the members that DeviceIdProvider
// calls. The two hardware queries it makes are answered from Linux's files; any other query yields
// no objects.
using System.Collections;

namespace System.Management;

public sealed class ManagementObjectSearcher : IDisposable
{
    private static readonly Dictionary<string, string[]> Sources = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Win32_ComputerSystemProduct.UUID"] = ["/sys/class/dmi/id/product_uuid", "/etc/machine-id"],
        ["Win32_BaseBoard.SerialNumber"] = ["/sys/class/dmi/id/board_serial"]
    };

    private readonly string _queryString;

    public ManagementObjectSearcher(string queryString)
    {
        _queryString = queryString;
    }

    /// <summary>
    /// Reads "SELECT property FROM class" and answers from the first readable file for that pair.
    /// </summary>
    public ManagementObjectCollection Get()
    {
        var words = _queryString.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length != 4
            || !words[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase)
            || !words[2].Equals("FROM", StringComparison.OrdinalIgnoreCase))
        {
            // Only the four-word form SELECT property FROM class is read here; anything else, such
            // as a WHERE clause, throws ArgumentException, whereas WMI accepts full WQL.
            throw new ArgumentException($"Unsupported query: {_queryString}");
        }

        var property = words[1];
        var objects = new List<ManagementBaseObject>();
        if (Sources.TryGetValue($"{words[3]}.{property}", out var paths))
        {
            var value = paths.Where(File.Exists).Select(TryRead).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
            if (value is not null)
            {
                objects.Add(new ManagementBaseObject(property, value.Trim()));
            }
        }

        return new ManagementObjectCollection(objects);
    }

    public void Dispose()
    {
    }

    private static string? TryRead(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

public sealed class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
{
    private readonly IReadOnlyList<ManagementBaseObject> _objects;

    internal ManagementObjectCollection(IReadOnlyList<ManagementBaseObject> objects)
    {
        _objects = objects;
    }

    public IEnumerator<ManagementBaseObject> GetEnumerator() => _objects.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
    }
}

public sealed class ManagementBaseObject
{
    private readonly string _propertyName;
    private readonly object _value;

    internal ManagementBaseObject(string propertyName, object value)
    {
        _propertyName = propertyName;
        _value = value;
    }

    /// <summary>
    /// An unknown property name throws ArgumentException in this stub, whereas WMI throws
    /// ManagementException.
    /// </summary>
    public object? this[string propertyName]
        => string.Equals(propertyName, _propertyName, StringComparison.OrdinalIgnoreCase)
            ? _value
            : throw new ArgumentException($"Not found: {propertyName}");
}
