/*
 * Exposes agents and requests as read-only lists plus three events. The load and send methods
 * return a Result carrying no data, so agent lists, request lists and creation outcomes are
 * reachable only through these properties and events.
 */
using Hint.Common;
using Hint.Domain.Fuel;

namespace Hint.Application.Services;

public interface IFuelRequestService
{
	IReadOnlyList<FuelAgent> Agents { get; }

	IReadOnlyList<FuelRequestEntry> Requests { get; }

	event EventHandler<IReadOnlyList<FuelAgent>>? AgentsReceived;

	event EventHandler<IReadOnlyList<FuelRequestEntry>>? RequestsReceived;

	event EventHandler<FuelRequestCreation>? CreationResultReceived;

	Task<Result> LoadAgentsAsync(CancellationToken cancellationToken);

	Task<Result> LoadRequestsAsync(CancellationToken cancellationToken);

	Task<Result> SendRequestAsync(long agentId, int fuel, CancellationToken cancellationToken);
}
