using Hint.Integration.Backend.Rest;
using Hint.Integration.Backend.Rtm;
using Microsoft.Extensions.DependencyInjection;

namespace Hint.Integration.Backend.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// The REST client gets its HttpClient from the HTTP client factory; the RTM client factory
    /// gives each caller a client of its own.
    /// </summary>
    public static IServiceCollection AddBackendServices(this IServiceCollection services)
    {
        services.AddHttpClient<IAdvRestApiClient, AdvRestApiClient>();
        services.AddSingleton<IRtmClientFactory, RtmClientFactory>();

        return services;
    }
}
