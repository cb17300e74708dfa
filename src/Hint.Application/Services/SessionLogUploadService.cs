/*
 * Collects the WebSocket log lines passed in, the recent client log files and a metadata object
 * describing the current session. It packs them into one archive and uploads it through the REST
 * client to the session's own REST base URL. Nothing is built or sent without an active session.
 */
using Hint.Common;
using Hint.Common.Logging.Archive;
using Hint.Common.Logging.Files;
using Hint.Integration.Backend.Rest;

namespace Hint.Application.Services;

public sealed class SessionLogUploadService : ISessionLogUploadService
{
    private readonly AppSessionManager _sessionManager;
    private readonly IAdvRestApiClient _restApiClient;
    private readonly ILogArchiveBuilder _archiveBuilder;
    private readonly IClientLogFileProvider _clientLogFileProvider;

    public SessionLogUploadService(
        AppSessionManager sessionManager,
        IAdvRestApiClient restApiClient,
        ILogArchiveBuilder archiveBuilder,
        IClientLogFileProvider clientLogFileProvider)
    {
        _sessionManager = sessionManager;
        _restApiClient = restApiClient;
        _archiveBuilder = archiveBuilder;
        _clientLogFileProvider = clientLogFileProvider;
    }

    public async Task<Result> UploadAsync(
        IReadOnlyCollection<string> logLines,
        string reason,
        CancellationToken cancellationToken)
    {
        var session = _sessionManager.CurrentSession;
        // The REST URL and credential both come from the session, so without one the method fails
        // early with RtmConnectionFailed.
        if (session is null)
        {
            return Result.Fail(new AppError(AppErrorCode.RtmConnectionFailed, "No active session"));
        }

        var clientLogFiles = _clientLogFileProvider.GetRecentLogFiles();
        // A blank or whitespace reason is recorded as "manual"; any other reason is trimmed.
        var normalizedReason = string.IsNullOrWhiteSpace(reason) ? "manual" : reason.Trim();
        // Serialized into the archive as session.json. ClientLogCharacters sums content lengths,
        // so two files of 100 and 250 characters give 350.
        var metadata = new
        {
            Generated = DateTimeOffset.UtcNow,
            Reason = normalizedReason,
            session.UserId,
            session.AppId,
            session.DeviceId,
            session.VersionCode,
            session.VersionName,
            session.RestBaseUrl,
            session.RtmBaseUrl,
            WebSocketLogLineCount = logLines.Count,
            ClientLogFileCount = clientLogFiles.Count,
            ClientLogCharacters = clientLogFiles.Sum(file => file.Content.Length)
        };

        // File names inside the archive are fixed: the log lines go into websocket-logs.txt next
        // to session.json and the client log files.
        var archive = _archiveBuilder.Build(new LogArchiveRequest(
            "websocket-logs.txt",
            logLines,
            "session.json",
            metadata,
            clientLogFiles));

        // The archive is sent as desktop-logs.zip, and the REST client's Result is returned as is.
        return await _restApiClient.UploadLogsAsync(
            session.RestBaseUrl,
            session.Woken.Value,
            "desktop-logs.zip",
            archive,
            cancellationToken);
    }
}
