/*
 * Changes the trainer mode as a request and response over RTM. It sends a change-preferences
 * command, then waits up to 30 seconds for the ScChangeTrainerPrefsRsp that reaches it through the
 * session's RtmEventReceived event. Only one change can be pending at a time, held in _pending
 * under _sync. Replies carry no request identifier, so whichever reply arrives while a change is
 * pending completes it.
 */
using adv.srv.api;
using Hint.Common;
using Hint.Domain.Sessions;
using Hint.Domain.Trainer;
using Hint.Integration.Backend.Rtm;
using Microsoft.Extensions.Logging;
using TrainerMode = Hint.Domain.Trainer.TrainerMode;

namespace Hint.Application.Services;

public sealed class TrainerModeService : ITrainerModeService
{
    private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(30);

    private readonly AppSessionManager _session;
    private readonly IRtmClient _rtmClient;
    private readonly ILogger<TrainerModeService> _logger;
    private readonly object _sync = new();
    /// <summary>
    /// Non-null only while a ChangeModeAsync call is waiting. It is set and cleared under _sync.
    /// </summary>
    private TaskCompletionSource<ScChangeTrainerPrefsRsp>? _pending;

    public TrainerModeService(AppSessionManager session, IRtmClient rtmClient, ILogger<TrainerModeService> logger)
    {
        _session = session;
        _rtmClient = rtmClient;
        _logger = logger;

        _session.RtmEventReceived += (_, appEvent) =>
        {
            if (appEvent.Payload is ScChangeTrainerPrefsRsp response)
            {
                CompletePending(response);
            }
        };
    }

    public async Task<Result<TrainerModeChange>> ChangeModeAsync(TrainerMode mode, CancellationToken cancellationToken)
    {
        // The session and connection checks below fail before anything is sent or made pending.
        if (mode == TrainerMode.Unspecified)
        {
            return Result<TrainerModeChange>.Fail(
                new AppError(AppErrorCode.OperationFailed, "Trainer mode is not specified"));
        }

        if (_session.CurrentSession is null)
        {
            return Result<TrainerModeChange>.Fail(new AppError(AppErrorCode.RtmConnectionFailed, "No active session"));
        }

        if (_session.ConnectionState != ConnectionState.Connected)
        {
            return Result<TrainerModeChange>.Fail(
                new AppError(AppErrorCode.RtmSendFailed, "Connection to the server is not established"));
        }

        // Continuations run asynchronously, so completing this from the event handler does not
        // resume the awaiting caller on the event-raising thread.
        var response = new TaskCompletionSource<ScChangeTrainerPrefsRsp>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_sync)
        {
            // A second concurrent call is rejected, not queued, and leaves the first call's
            // pending slot untouched.
            if (_pending is not null)
            {
                return Result<TrainerModeChange>.Fail(
                    new AppError(AppErrorCode.OperationFailed, "A trainer mode change is already in progress"));
            }

            _pending = response;
        }

        try
        {
            var request = new CsChangeTrainerPrefs
            {
                Mode = mode == TrainerMode.Pro ? adv.srv.api.TrainerMode.TmPro : adv.srv.api.TrainerMode.TmLight
            };

            await _rtmClient.SendAsync(ApiCmdCode.ChangeTrainerPrefsCsReq, request, cancellationToken);
            // WaitAsync throws TimeoutException after 30 seconds, and OperationCanceledException
            // if the token fires.
            var rsp = await response.Task.WaitAsync(ResponseTimeout, cancellationToken);
            // A server-side refusal still returns a successful Result. The refusal shows as
            // Success false with the server's error text, or empty text when it is null.
            return Result<TrainerModeChange>.Success(new TrainerModeChange(rsp.Success, rsp.Error ?? string.Empty));
        }
        catch (TimeoutException ex)
        {
            return Result<TrainerModeChange>.Fail(
                new AppError(AppErrorCode.RtmSendFailed, "Timed out waiting for trainer mode change response", ex));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RTM trainer mode change request failed");
            return Result<TrainerModeChange>.Fail(
                new AppError(AppErrorCode.OperationFailed, "Failed to change trainer mode", ex));
        }
        finally
        {
            lock (_sync)
            {
                // Clears the slot only if it still holds this call's source.
                if (ReferenceEquals(_pending, response))
                {
                    _pending = null;
                }
            }
        }
    }

    /// <summary>
    /// The pending source is read under the lock but completed outside it. TrySetResult makes a
    /// duplicate reply a no-op, and a reply with nothing pending is dropped.
    /// </summary>
    private void CompletePending(ScChangeTrainerPrefsRsp response)
    {
        TaskCompletionSource<ScChangeTrainerPrefsRsp>? pending;
        lock (_sync)
        {
            pending = _pending;
        }

        pending?.TrySetResult(response);
    }
}
