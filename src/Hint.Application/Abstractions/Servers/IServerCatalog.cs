/*
 * Contract that returns every server option as a read-only list, with no parameters.
 */
namespace Hint.Application.Abstractions.Servers;

public interface IServerCatalog
{
	IReadOnlyList<ServerOption> GetAll();
}
