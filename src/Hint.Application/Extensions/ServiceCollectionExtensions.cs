/*
 * Registers the application layer as singletons. One RTM client is shared by the session and the
 * services. The packet chain is a processor, a message dispatcher, one response handler per
 * awaited server response code with its protobuf parser, and the sub-data and error handlers. The
 * feature services send requests on that client. The message and sub-data handlers are added as
 * extra implementations of the same interfaces, so a consumer asking for an IEnumerable of either
 * gets all of them.
 */
using adv.srv.api;
using Hint.Application.Abstractions.Servers;
using Hint.Application.Interfaces;
using Hint.Application.Rtm;
using Hint.Application.Rtm.SubData;
using Hint.Application.Services;
using Hint.Application.Services.Servers;
using Hint.Common.Logging.Archive;
using Hint.Common.Logging.Files;
using Hint.Integration.Backend.Rtm;
using Microsoft.Extensions.DependencyInjection;

namespace Hint.Application.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Needs the backend, platform and security services. The session and the services share one
    /// RTM client, made by the registered IRtmClientFactory and disposed with the provider.
    /// </summary>
    public static IServiceCollection AddApplicationServices(this IServiceCollection services)
    {
        // The factory delegate runs once, on first resolution, and is registered under its return
        // type IRtmClient. Every constructor that asks for IRtmClient, such as the session
        // manager's and CouponService's, therefore gets this same instance.
        services.AddSingleton(sp => sp.GetRequiredService<IRtmClientFactory>().Create());
        services.AddSingleton<AppSessionManager>();
        services.AddSingleton<IUserStateStore, UserStateStore>();
        services.AddSingleton<IServerCatalog, ServerCatalog>();

        services.AddSingleton<IRtmPacketProcessor, RtmPacketProcessor>();
        services.AddSingleton<IRtmMessageDispatcher, RtmMessageDispatcher>();
        // Each handler is a ready instance, not a type, so each one carries its own response code
        // and parser; a new kind of response needs its own line here with its code and parser.
        services.AddSingleton<IRtmMessageHandler>(new RtmResponseHandler(ApiCmdCode.FuelRequestAgentsScRsp, ScGetAgentsForFuelRequestRsp.Parser));
        services.AddSingleton<IRtmMessageHandler>(new RtmResponseHandler(ApiCmdCode.FuelRequestsScRsp, ScGetFuelRequestsRsp.Parser));
        services.AddSingleton<IRtmMessageHandler>(new RtmResponseHandler(ApiCmdCode.FuelRequestCreateScRsp, ScCreateFuelRequestRsp.Parser));
        services.AddSingleton<IRtmMessageHandler>(new RtmResponseHandler(ApiCmdCode.ChangeTrainerPrefsScRsp, ScChangeTrainerPrefsRsp.Parser));
        services.AddSingleton<IRtmMessageHandler>(new RtmResponseHandler(ApiCmdCode.CouponActivateScRsp, ScActivateCouponRsp.Parser));
        services.AddSingleton<IRtmMessageHandler>(new RtmResponseHandler(ApiCmdCode.CouponHistoryScRsp, ScGetActivatedCouponsRsp.Parser));
        services.AddSingleton<IRtmMessageHandler, SubDataUpdateMessageHandler>();
        services.AddSingleton<IRtmMessageHandler, ErrorMessageHandler>();
        services.AddSingleton<ISubDataUpdateDispatcher, SubDataUpdateDispatcher>();
        // The sub-data dispatcher keys its handlers by Name with ToDictionary, so registering two
        // handlers that share a Name makes the dispatcher throw when it is first built.
        services.AddSingleton<ISubDataUpdateHandler, BalanceSubDataUpdateHandler>();

        services.AddSingleton<IFuelRequestService, FuelRequestService>();
        services.AddSingleton<ITrainerModeService, TrainerModeService>();
        services.AddSingleton<ICouponService, CouponService>();
        services.AddSingleton<ISessionLogUploadService, SessionLogUploadService>();
        services.AddSingleton<ILogArchiveBuilder, ZipLogArchiveBuilder>();
        services.AddSingleton<IClientLogFileProvider, ClientLogFileProvider>();

        return services;
    }
}
