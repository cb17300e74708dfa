namespace Hint.Localization;

/// <summary>
/// The application's proper name: <c>NZT</c>. The factory default, and always
/// the fallback.
/// </summary>
/// <remarks>
/// Resource strings name the brand through <see cref="Placeholder"/>, which is
/// replaced with the current value on every lookup.
/// </remarks>
public static class BrandName
{
    public const string Placeholder = "{Brand}";

    private static string _value = "NZT";

    /// <summary>
    /// The name applied to every resource string. A whitespace value restores
    /// the default.
    /// </summary>
    public static string Value
    {
        get => _value;
        // Null, empty and whitespace-only input all restore the default, so Value is never null or
        // blank for Apply to insert.
        set => _value = string.IsNullOrWhiteSpace(value) ? "NZT" : value;
    }

    /// <summary>
    /// Ordinal matching replaces only the exact "{Brand}" token; text without the token comes back
    /// unchanged, as the same instance.
    /// </summary>
    internal static string Apply(string text)
        => text.Contains(Placeholder, StringComparison.Ordinal)
            ? text.Replace(Placeholder, _value, StringComparison.Ordinal)
            : text;
}
