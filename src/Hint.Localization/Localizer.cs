using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace Hint.Localization;

/// <summary>
/// The single localization source for the shell and its dialogues.
/// </summary>
public sealed class Localizer : ILocalizer
{
    /// <summary>
    /// The manifest resource stem this type's own assembly carries.
    /// </summary>
    private const string BaseName = "Hint.Localization.Resources.AppStrings";

    private static readonly PropertyChangedEventArgs RevisionChangedArgs = new(nameof(Revision));

    private static readonly PropertyChangedEventArgs AllChangedArgs = new(string.Empty);

    private readonly ResourceManager _resources;

    private CultureInfo _culture;

    /// <summary>Bumps on every language change.</summary>
    public int Revision { get; private set; }

    public Localizer()
    {
        _resources = new ResourceManager(BaseName, typeof(Localizer).Assembly);

        // English until a host sets the preference.
        _culture = LanguageCatalog.Default.Culture;
        // Both the calling thread and threads started later get English, so resource lookups made
        // outside this class agree with it.
        CultureInfo.CurrentUICulture = _culture;
        CultureInfo.DefaultThreadCurrentUICulture = _culture;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? LanguageChanged;

    public CultureInfo Current => _culture;

    public LanguageOption CurrentLanguage => LanguageCatalog.FromCulture(_culture);

    public IReadOnlyList<LanguageOption> Available => LanguageCatalog.All;

    public string this[string key] => Get(key);

    /// <summary>
    /// The string for <paramref name="key"/> in the current language, or the
    /// key itself when none is found: never <c>null</c>.
    /// </summary>
    public string Get(string key)
    {
        // Null or empty keys return an empty string rather than reaching ResourceManager, which
        // throws on null.
        if (string.IsNullOrEmpty(key)) return string.Empty;
        // A key missing in every culture comes back as the key itself, still passed through brand
        // replacement.
        var value = _resources.GetString(key, _culture) ?? key;
        return BrandName.Apply(value);
    }

    /// <summary>
    /// A format string and argument count that disagree do not throw; the
    /// unformatted string is returned instead.
    /// </summary>
    public string Format(string key, params object?[] args)
    {
        var format = Get(key);
        try
        {
            // The brand is inserted before formatting, so a brand name holding braces could make
            // the format throw and fall back to the raw string.
            return string.Format(_culture, format, args);
        }
        catch (FormatException)
        {
            return format;
        }
    }

    /// <summary>
    /// The string for <paramref name="key"/> from the invariant catalogue.
    /// </summary>
    public string GetInvariant(string key)
    {
        if (string.IsNullOrEmpty(key)) return string.Empty;
        // Invariant lookup reads only the neutral resources, ignoring the current language.
        var value = _resources.GetString(key, CultureInfo.InvariantCulture) ?? key;
        return BrandName.Apply(value);
    }

    public string FormatInvariant(string key, params object?[] args)
    {
        var format = GetInvariant(key);
        try
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }
        catch (FormatException)
        {
            return format;
        }
    }

    /// <summary>
    /// An unrecognized code, or <c>null</c>, places the preference at the
    /// catalogue's default — English.
    /// </summary>
    public void SetLanguage(string? code)
    {
        var language = LanguageCatalog.FromCode(code) ?? LanguageCatalog.Default;

        // The culture switch and the thread settings come first so handlers reading Current or Get
        // see the new language.
        _culture = language.Culture;
        CultureInfo.CurrentUICulture = _culture;
        CultureInfo.DefaultThreadCurrentUICulture = _culture;

        // Revision is bumped even when the same language is set again, so every call notifies
        // listeners.
        Revision++;
        PropertyChanged?.Invoke(this, RevisionChangedArgs);
        // An empty property name tells bindings that every property changed, refreshing
        // indexer-bound text too.
        PropertyChanged?.Invoke(this, AllChangedArgs);
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }
}
