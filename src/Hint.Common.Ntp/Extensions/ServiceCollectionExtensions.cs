using Microsoft.Extensions.DependencyInjection;

namespace Hint.Common.Ntp.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// One clock for the app, so every caller shares its cached sync and retry wait.
    /// </summary>
    public static IServiceCollection AddNtpServices(this IServiceCollection services, NtpTimeSyncOptions options)
    {
        services.AddSingleton(options);
        services.AddSingleton<INtpTimeClient, NtpTimeClient>();
        services.AddSingleton<ISynchronizedClock, NtpSynchronizedClock>();

        return services;
    }
}
