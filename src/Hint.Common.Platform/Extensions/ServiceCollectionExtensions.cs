using Hint.Common.Platform.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace Hint.Common.Platform.Extensions;

/// <summary>
///     Provides extension methods for registering platform-specific services
///     into IServiceCollection.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    ///     Registers all platform services into the specified IServiceCollection.
    /// </summary>
    /// <param name="services">The IServiceCollection instance to which platform services will be added.</param>
    /// <returns>
    ///     The updated IServiceCollection with platform services registered.
    /// </returns>
    public static IServiceCollection AddPlatformServices(this IServiceCollection services)
    {
        // Register the device ID provider as a Singleton
        services.AddSingleton<IDeviceIdProvider, DeviceIdProvider>();
        // Returns the same collection so calls can be chained. The provider is a singleton but
        // caches no ID, so every GetDeviceIdAsync call queries again.
        return services;
    }
}
