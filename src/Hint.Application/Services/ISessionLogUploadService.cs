/*
 * Contract that uploads a collection of log lines with a reason string and returns a plain Result.
 */
using Hint.Common;

namespace Hint.Application.Services;

public interface ISessionLogUploadService
{
	Task<Result> UploadAsync(IReadOnlyCollection<string> logLines, string reason, CancellationToken cancellationToken);
}
