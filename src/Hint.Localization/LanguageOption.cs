using System.Globalization;

namespace Hint.Localization;

/// <summary>
/// A language as the picker shows it: its own name in its own script, which is
/// how every serious application presents one.
/// </summary>
public sealed record LanguageOption(string Code, string Endonym)
{
    /// <summary>The culture a catalogue lookup is resolved against.</summary>
    public CultureInfo Culture => CultureInfo.GetCultureInfo(Code);
}
