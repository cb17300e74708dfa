/*
 * Routes each sub-data update to the one handler whose Name equals the update's name, using a
 * lookup table built once in the constructor.
 */
using adv.srv.api;
using Microsoft.Extensions.Logging;

namespace Hint.Application.Rtm.SubData;

/// <summary>
/// Hands each update to the handler registered under its name; an unknown name is dropped.
/// </summary>
public sealed class SubDataUpdateDispatcher : ISubDataUpdateDispatcher
{
    private readonly Dictionary<string, ISubDataUpdateHandler> _handlers;
    private readonly ILogger<SubDataUpdateDispatcher> _logger;

    public SubDataUpdateDispatcher(IEnumerable<ISubDataUpdateHandler> handlers, ILogger<SubDataUpdateDispatcher> logger)
    {
        // Names match exactly, because the default comparer is case-sensitive, and a duplicate
        // Name throws here.
        _handlers = handlers.ToDictionary(handler => handler.Name);
        _logger = logger;
    }

    public void Dispatch(ScSubDataUpdate update, RtmProcessingContext context)
    {
        if (!_handlers.TryGetValue(update.Name, out var handler))
        {
            _logger.LogDebug("No handler for sub-data update {Name}, dropped", update.Name);
            return;
        }

        handler.Handle(update, context);
    }
}
