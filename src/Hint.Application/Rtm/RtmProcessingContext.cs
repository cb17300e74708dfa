/*
 * One context is filled by the handlers for each packet and then folded into an
 * RtmPacketProcessingResult. A packet that set nothing yields the shared None result.
 */
using Hint.Application.Services;
using Hint.Common;
using Hint.Domain.Balance;

namespace Hint.Application.Rtm;

/// <summary>
/// Collects what the handlers set while one packet is dispatched.
/// </summary>
public sealed class RtmProcessingContext
{
    private readonly List<RtmAppEvent> _events = new();

    public UserBalance? Balance { get; set; }

    public AppError? FatalError { get; set; }

    public void AddEvent(RtmAppEvent appEvent) => _events.Add(appEvent);

    /// <summary>
    /// The events are copied into an array, so AddEvent calls after ToResult do not change a result
    /// already taken.
    /// </summary>
    public RtmPacketProcessingResult ToResult()
        => Balance is null && FatalError is null && _events.Count == 0
            ? RtmPacketProcessingResult.None
            : new RtmPacketProcessingResult(Balance, FatalError, _events.ToArray());
}
