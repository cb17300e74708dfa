/*
 * Registers the preference stores and the file-backed provider they depend on as singletons, so
 * every store resolved from one container shares a single provider instance, and with it one lock
 * and one prefs.json path.
 */
using Hint.Common.Preferences.Storage;
using Hint.Common.Preferences.Storage.Local;
using Microsoft.Extensions.DependencyInjection;

namespace Hint.Common.Preferences.Extensions;

/// <summary>
/// Extension methods for preferences-related services.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddPreferencesServices(this IServiceCollection services)
    {
        services.AddSingleton<IPrefsFileDataProvider, PrefsFileDataProvider>();
        services.AddSingleton<ISelectedServerPreferenceStore, SelectedServerPreferenceStore>();
        services.AddSingleton<ILanguagePreferenceStore, LanguagePreferenceStore>();
        services.AddSingleton<ICvStreamPreferenceStore, CvStreamPreferenceStore>();

        return services;
    }
}
