/*
 * Runs one ApiPacket through the message dispatcher with a fresh processing context and turns that
 * context into a result holding balance, fatal error and app events.
 */
using adv.srv.api;
using Hint.Application.Interfaces;
using Hint.Application.Rtm;
using Hint.Common;
using Hint.Domain.Balance;
using Microsoft.Extensions.Logging;

namespace Hint.Application.Services;

public sealed record RtmPacketProcessingResult(
    UserBalance? Balance,
    AppError? FatalError,
    IReadOnlyList<RtmAppEvent> Events)
{
    /// <summary>
    /// Shared empty result with no balance, no fatal error and no events.
    /// </summary>
    public static RtmPacketProcessingResult None { get; } = new(null, null, Array.Empty<RtmAppEvent>());
}

public sealed class RtmPacketProcessor : IRtmPacketProcessor
{
    private readonly IRtmMessageDispatcher _dispatcher;
    private readonly ILogger<RtmPacketProcessor> _logger;

    public RtmPacketProcessor(IRtmMessageDispatcher dispatcher, ILogger<RtmPacketProcessor> logger)
    {
        _dispatcher = dispatcher;
        _logger = logger;
    }

    public RtmPacketProcessingResult Process(ApiPacket packet)
    {
        // A new context per packet, so nothing collected for one packet leaks into the next.
        var context = new RtmProcessingContext();
        try
        {
            _dispatcher.Dispatch(packet, context);
        }
        catch (Exception ex)
        {
            // Dispatch errors are logged, not thrown. The result is still built from whatever the
            // context gathered before the failure.
            _logger.LogError(ex, "Failed to process ApiPacket {Code}", packet.Code);
        }

        return context.ToResult();
    }
}
