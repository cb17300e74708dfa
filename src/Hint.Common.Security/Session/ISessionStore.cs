/*
 * Persists, loads and clears session data, reporting failures as Result values rather than
 * exceptions.
 */
namespace Hint.Common.Security.Session;

public interface ISessionStore
{
    Task<Result<StoredSessionData?>> LoadAsync(CancellationToken cancellationToken);
    Task<Result> SaveAsync(StoredSessionData data, CancellationToken cancellationToken);
    Task<Result> ClearAsync(CancellationToken cancellationToken);
}
