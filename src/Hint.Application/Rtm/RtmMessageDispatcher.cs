using adv.srv.api;
using Microsoft.Extensions.Logging;

namespace Hint.Application.Rtm;

/// <summary>
/// Hands each packet to the handler registered for its code; a packet with no handler is dropped.
/// </summary>
public sealed class RtmMessageDispatcher : IRtmMessageDispatcher
{
    private readonly Dictionary<ApiCmdCode, IRtmMessageHandler> _handlers;
    private readonly ILogger<RtmMessageDispatcher> _logger;

    public RtmMessageDispatcher(IEnumerable<IRtmMessageHandler> handlers, ILogger<RtmMessageDispatcher> logger)
    {
        _handlers = handlers.ToDictionary(handler => handler.Code);
        _logger = logger;
    }

    public void Dispatch(ApiPacket packet, RtmProcessingContext context)
    {
        if (!_handlers.TryGetValue(packet.Code, out var handler))
        {
            _logger.LogDebug("No handler for ApiPacket {Code}, dropped", packet.Code);
            return;
        }

        handler.Handle(packet, context);
    }
}
