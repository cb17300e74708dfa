using System.Globalization;

namespace Hint.Localization;

/// <summary>
/// A static catalogue — deliberately not a global culture-table scan. The app
/// needs three languages, not one hundred and eighty.
/// </summary>
public static class LanguageCatalog
{
    public static readonly LanguageOption English = new("en", "English");

    public static readonly LanguageOption Portuguese = new("pt", "Português");

    public static readonly LanguageOption Chinese = new("zh", "中文");

    /// <summary>
    /// Order here is the order Available hands to a picker.
    /// </summary>
    public static readonly IReadOnlyList<LanguageOption> All = new[] { English, Portuguese, Chinese };

    /// <summary>The first-run default.</summary>
    public static LanguageOption Default => English;

    /// <summary>
    /// Looks a language up by its ISO 639-1 code. <c>pt-BR</c> resolves to the
    /// same row as <c>pt</c>, by design.
    /// </summary>
    public static LanguageOption? FromCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return null;
        // Only the part before the first '-' or '_' counts, lowercased, so "PT_br", " pt-BR " and
        // "pt" all give "pt".
        var normalized = code.Trim().Split('-', '_')[0].ToLowerInvariant();
        // Codes are compared exactly, so a catalogue entry must hold a lowercase two-letter code
        // or it can never match.
        return All.FirstOrDefault(x => x.Code == normalized);
    }

    /// <summary>
    /// A culture mapped onto the catalogue; a culture with no entry falls back
    /// to the default.
    /// </summary>
    public static LanguageOption FromCulture(CultureInfo culture)
        => FromCode(culture.TwoLetterISOLanguageName) ?? Default;

    /// <summary>
    /// The effective language for a run: the saved code, then the installed UI
    /// culture, then the default.
    /// </summary>
    public static LanguageOption Resolve(string? savedCode)
        => FromCode(savedCode)
           ?? FromCode(CultureInfo.InstalledUICulture.TwoLetterISOLanguageName)
           ?? Default;
}
