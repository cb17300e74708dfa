/*
 * Sends fuel-request commands over the RTM client and turns the server's replies, which arrive
 * separately through the session's RtmEventReceived event, into cached lists and events. The Load
 * and Send methods only report whether the outgoing send succeeded. Agents, history and creation
 * outcomes come later through AgentsReceived, RequestsReceived and CreationResultReceived, so
 * callers subscribe before sending. Each agents or history reply replaces the matching cached list
 * whole.
 */
using adv.srv.api;
using Google.Protobuf;
using Hint.Application.Rtm;
using Hint.Common;
using Hint.Domain.Fuel;
using Hint.Integration.Backend.Rtm;
using Microsoft.Extensions.Logging;

namespace Hint.Application.Services;

public sealed class FuelRequestService : IFuelRequestService
{
    private readonly IRtmClient _rtmClient;
    private readonly ILogger<FuelRequestService> _logger;

    public FuelRequestService(
        AppSessionManager session,
        IRtmClient rtmClient,
        ILogger<FuelRequestService> logger)
    {
        _rtmClient = rtmClient;
        _logger = logger;

        // The handler runs on whichever thread raises the session event, and it ignores any
        // payload type not listed below.
        session.RtmEventReceived += (_, appEvent) =>
        {
            switch (appEvent.Payload)
            {
                case ScGetAgentsForFuelRequestRsp rsp:
                    // Names are trimmed and a null name becomes empty. The array is stored before
                    // the event fires, so handlers reading Agents see the same list.
                    Agents = rsp.Agents
                        .Select(agent => new FuelAgent(agent.Id, agent.Name?.Trim() ?? string.Empty))
                        .ToArray();
                    AgentsReceived?.Invoke(this, Agents);
                    break;
                case ScGetFuelRequestsRsp rsp:
                    // Created is in Unix milliseconds, so 0 becomes 1970-01-01T00:00Z. Entries are
                    // ordered newest first.
                    Requests = rsp.Frs
                        .Select(r => new FuelRequestEntry(
                            r.Code?.Trim() ?? string.Empty,
                            r.Agent?.Trim() ?? string.Empty,
                            DateTimeOffset.FromUnixTimeMilliseconds(r.Created),
                            r.State?.Trim() ?? string.Empty,
                            r.Fuel))
                        .OrderByDescending(r => r.CreatedAt)
                        .ToArray();
                    RequestsReceived?.Invoke(this, Requests);
                    break;
                case ScCreateFuelRequestRsp rsp:
                    // A creation reply is not cached; it reaches only current subscribers.
                    CreationResultReceived?.Invoke(this, new FuelRequestCreation(rsp.Success, rsp.Code?.Trim() ?? string.Empty));
                    break;
            }
        };
    }

    public IReadOnlyList<FuelAgent> Agents { get; private set; } = Array.Empty<FuelAgent>();

    public IReadOnlyList<FuelRequestEntry> Requests { get; private set; } = Array.Empty<FuelRequestEntry>();

    public event EventHandler<IReadOnlyList<FuelAgent>>? AgentsReceived;

    public event EventHandler<IReadOnlyList<FuelRequestEntry>>? RequestsReceived;

    public event EventHandler<FuelRequestCreation>? CreationResultReceived;

    public Task<Result> LoadAgentsAsync(CancellationToken cancellationToken)
        => SendAsync(ApiCmdCode.FuelRequestAgentsCsReq, new CsGetAgentsForFuelRequest(), "fuel request agents", cancellationToken);

    public Task<Result> LoadRequestsAsync(CancellationToken cancellationToken)
        => SendAsync(ApiCmdCode.FuelRequestsCsReq, new CsGetFuelRequests(), "fuel request history", cancellationToken);

    public Task<Result> SendRequestAsync(long agentId, int fuel, CancellationToken cancellationToken)
        => SendAsync(
            ApiCmdCode.FuelRequestCreateCsReq,
            new CsCreateFuelRequest { AgentId = agentId, Fuel = fuel },
            "fuel request creation",
            cancellationToken);

    /// <summary>
    /// Shared by the three public senders. Cancellation is rethrown rather than turned into a
    /// failed Result. Any other exception is logged and wrapped as RtmSendFailed with the operation
    /// label, for example "Failed to send fuel request creation".
    /// </summary>
    private async Task<Result> SendAsync(
        ApiCmdCode code,
        IMessage request,
        string operation,
        CancellationToken cancellationToken)
    {
        try
        {
            await _rtmClient.SendAsync(code, request, cancellationToken);
            return Result.Success();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RTM {Operation} send failed", operation);
            return Result.Fail(new AppError(AppErrorCode.RtmSendFailed, $"Failed to send {operation}", ex));
        }
    }
}
