using System.ComponentModel;
using System.Globalization;

namespace Hint.Localization;

/// <summary>
/// The host's one localization source, so that switching the language changes
/// every consumer rather than one of them.
/// </summary>
public interface ILocalizer : INotifyPropertyChanged
{
    /// <summary>
    /// Bumps on every language change.
    /// </summary>
    int Revision { get; }

    CultureInfo Current { get; }

    LanguageOption CurrentLanguage { get; }

    IReadOnlyList<LanguageOption> Available { get; }

    /// <summary>Indexer sugar over <see cref="Get"/>; <c>l["key_name"]</c>.</summary>
    string this[string key] { get; }

    /// <summary>
    /// Never returns null; an unknown key returns the key and null or empty returns an empty
    /// string.
    /// </summary>
    string Get(string key);

    /// <summary>
    /// A mismatch between placeholders and arguments returns the unformatted string instead of
    /// throwing.
    /// </summary>
    string Format(string key, params object?[] args);

    string GetInvariant(string key);

    string FormatInvariant(string key, params object?[] args);

    /// <summary>
    /// Raised after the language has been changed.
    /// </summary>
    event EventHandler? LanguageChanged;

    /// <summary>
    /// Null or unrecognized codes select English, and listeners are notified on every call, even
    /// with no change.
    /// </summary>
    void SetLanguage(string? code);
}
