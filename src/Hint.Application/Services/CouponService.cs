/*
 * Sends coupon requests on the shared RTM client and waits for the matching response code among
 * the session manager's RtmEventReceived events. A TaskCompletionSource per response code in
 * _pending links the two sides. RequestAsync adds it before sending, the event handler completes
 * it with the payload, and RequestAsync removes it in finally whatever happens. Before anything is
 * sent, the session must exist and the connection must be up, checked in that order.
 */
using adv.srv.api;
using Google.Protobuf;
using Hint.Common;
using Hint.Domain.Coupons;
using Hint.Domain.Sessions;
using Hint.Integration.Backend.Rtm;
using Microsoft.Extensions.Logging;

namespace Hint.Application.Services;

/// <summary>
/// Turns the push-style coupon responses into request/response calls, allowing at most one call of
/// each kind in flight at a time, as TrainerModeService does for mode changes.
/// </summary>
public sealed class CouponService : ICouponService
{
    private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(30);

    private readonly AppSessionManager _session;
    private readonly IRtmClient _rtmClient;
    private readonly ILogger<CouponService> _logger;
    /// <summary>
    /// Keyed by response code and guarded by locking on itself, it holds at most one waiter per
    /// code.
    /// </summary>
    private readonly Dictionary<ApiCmdCode, TaskCompletionSource<IMessage>> _pending = new();

    public CouponService(AppSessionManager session, IRtmClient rtmClient, ILogger<CouponService> logger)
    {
        _session = session;
        _rtmClient = rtmClient;
        _logger = logger;

        // Events whose code nobody waits for find no entry and are ignored. TrySetResult makes a
        // second response for an already completed waiter do nothing.
        _session.RtmEventReceived += (_, appEvent) =>
        {
            TaskCompletionSource<IMessage>? pending;
            lock (_pending)
            {
                _pending.TryGetValue(appEvent.Code, out pending);
            }

            pending?.TrySetResult(appEvent.Payload);
        };
    }

    public Task<Result<CouponActivation>> ActivateCouponAsync(string code, CancellationToken cancellationToken)
    {
        // A blank code is refused before anything is sent.
        if (string.IsNullOrWhiteSpace(code))
        {
            return Task.FromResult(Result<CouponActivation>.Fail(
                new AppError(AppErrorCode.ValidationError, "Coupon code is empty")));
        }

        // The code is trimmed before it is sent, and the code in the response is trimmed again.
        return RequestAsync(
            ApiCmdCode.CouponActivateCsReq,
            new CsActivateCoupon { Code = code.Trim() },
            ApiCmdCode.CouponActivateScRsp,
            (ScActivateCouponRsp rsp) => new CouponActivation(rsp.Success, rsp.Code.Trim()),
            "coupon activation",
            cancellationToken);
    }

    /// <summary>
    /// Activation times are Unix milliseconds turned into DateTimeOffset, and the list is ordered
    /// newest first.
    /// </summary>
    public Task<Result<IReadOnlyList<CouponHistoryEntry>>> GetActivatedCouponsAsync(CancellationToken cancellationToken)
        => RequestAsync(
            ApiCmdCode.CouponHistoryCsReq,
            new CsGetActivatedCoupons(),
            ApiCmdCode.CouponHistoryScRsp,
            (ScGetActivatedCouponsRsp rsp) => (IReadOnlyList<CouponHistoryEntry>)rsp.Coupons
                .Select(c => new CouponHistoryEntry(DateTimeOffset.FromUnixTimeMilliseconds(c.Activated), c.Code.Trim(), c.Fuel))
                .OrderByDescending(c => c.ActivatedAt)
                .ToArray(),
            "coupon history",
            cancellationToken);

    private async Task<Result<T>> RequestAsync<TResponse, T>(
        ApiCmdCode requestCode,
        IMessage request,
        ApiCmdCode responseCode,
        Func<TResponse, T> map,
        string operation,
        CancellationToken cancellationToken)
        where TResponse : IMessage
    {
        if (_session.CurrentSession is null)
        {
            return Result<T>.Fail(new AppError(AppErrorCode.RtmConnectionFailed, "No active session"));
        }

        if (_session.ConnectionState != ConnectionState.Connected)
        {
            return Result<T>.Fail(new AppError(AppErrorCode.RtmSendFailed, "Connection to the server is not established"));
        }

        // Continuations run asynchronously, so the mapping below never runs inside the session's
        // event raise.
        var response = new TaskCompletionSource<IMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_pending)
        {
            // A response carries nothing to match it to a request, so a second call of the same
            // kind fails at once.
            if (!_pending.TryAdd(responseCode, response))
            {
                return Result<T>.Fail(new AppError(AppErrorCode.OperationFailed, $"A {operation} is already in progress"));
            }
        }

        try
        {
            // The waiter was registered before sending, so a response that arrives at once is
            // still caught.
            await _rtmClient.SendAsync(requestCode, request, cancellationToken);
            // After 30 seconds WaitAsync throws TimeoutException, which becomes RtmSendFailed.
            // Cancellation of the token throws OperationCanceledException, which is rethrown.
            var rsp = await response.Task.WaitAsync(ResponseTimeout, cancellationToken);
            // A payload that is not TResponse throws InvalidCastException, which the general catch
            // turns into OperationFailed.
            return Result<T>.Success(map((TResponse)rsp));
        }
        catch (TimeoutException ex)
        {
            return Result<T>.Fail(new AppError(AppErrorCode.RtmSendFailed, $"Timed out waiting for {operation} response", ex));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RTM {Operation} request failed", operation);
            return Result<T>.Fail(new AppError(AppErrorCode.OperationFailed, $"Failed: {operation}", ex));
        }
        finally
        {
            lock (_pending)
            {
                // Removal runs on every path, time-out included, so the next call of this kind can
                // start. A response arriving after removal is dropped.
                _pending.Remove(responseCode);
            }
        }
    }
}
