using Microsoft.Extensions.DependencyInjection;

namespace Hint.Localization.Extensions;

/// <summary>
/// The one place a host registers the localizer, so there is never a reason for
/// a dialog to construct it directly — that would give each dialog its own
/// instance, and then changing the language would change one window and not the
/// rest.
/// </summary>
public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddHintLocalization(this IServiceCollection services)
    {
        // A singleton gives every window the same instance, so one SetLanguage call reaches them
        // all.
        services.AddSingleton<ILocalizer, Localizer>();
        return services;
    }
}
