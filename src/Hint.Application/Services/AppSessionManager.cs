/*
 * Sign-in takes three steps. Login and password get a uoken, the uoken plus the device id get a
 * woken, and the woken opens the RTM connection. RestoreAsync repeats the last two steps from the
 * stored uoken and base URLs. Every incoming packet goes through the packet processor: a balance
 * goes to the user state store, events are raised again for the feature services, and a fatal
 * error drops the connection. Connection failures come back as failed Results, while cancellation
 * is rethrown.
 */
using adv.srv.api;
using Hint.Application.Abstractions.Servers;
using Hint.Application.Interfaces;
using Hint.Application.Rtm;
using Hint.Common;
using Hint.Common.Platform;
using Hint.Common.Security.Session;
using Hint.Domain.Auth;
using Hint.Domain.Sessions;
using Hint.Integration.Backend.Rest;
using Hint.Integration.Backend.Rtm;
using Microsoft.Extensions.Logging;

namespace Hint.Application.Services;

/// <summary>
/// Owns the signed-in session: gets its tokens, keeps the uoken for the next start, holds the
/// real-time connection and raises each parsed server message as RtmEventReceived.
/// </summary>
public sealed class AppSessionManager
{
    /// <summary>
    /// AppId and VersionCode go into both token requests. A restore uses the AppId that was stored
    /// with the session.
    /// </summary>
    public const int AppId = 1;
    public const int VersionCode = 1;
    public const string VersionName = "1.0.0";

    private readonly IAdvRestApiClient _restApiClient;
    private readonly IDeviceIdProvider _deviceIdProvider;
    private readonly ISessionStore _sessionStore;
    private readonly IUserStateStore _userStateStore;
    private readonly IRtmClient _rtmClient;
    private readonly IRtmPacketProcessor _packetProcessor;
    private readonly ILogger<AppSessionManager> _logger;

    public AppSessionManager(
        IAdvRestApiClient restApiClient,
        IDeviceIdProvider deviceIdProvider,
        ISessionStore sessionStore,
        IUserStateStore userStateStore,
        IRtmClient rtmClient,
        IRtmPacketProcessor packetProcessor,
        ILogger<AppSessionManager> logger)
    {
        _restApiClient = restApiClient;
        _deviceIdProvider = deviceIdProvider;
        _sessionStore = sessionStore;
        _userStateStore = userStateStore;
        _rtmClient = rtmClient;
        _packetProcessor = packetProcessor;
        _logger = logger;

        // The subscription lasts as long as the manager, so packets from the shared client are
        // processed whether or not a sign-in has happened.
        _rtmClient.ApiPacketReceived += OnApiPacketReceived;
    }

    /// <summary>
    /// ConnectAsync sets this before it connects, so it stays set even when the connection fails.
    /// Services therefore check it and ConnectionState separately.
    /// </summary>
    public SessionInfo? CurrentSession { get; private set; }

    public ConnectionState ConnectionState => _rtmClient.State;

    public event EventHandler<RtmAppEvent>? RtmEventReceived;

    public async Task<Result> SignInAsync(
        ServerOption server,
        string login,
        string password,
        CancellationToken cancellationToken)
    {
        var uoken = await _restApiClient.GenerateUokenAsync(
            server.RestBaseUrl, AppId, VersionCode, login, password, cancellationToken);
        if (!uoken.IsSuccess)
        {
            // A rejected login comes back as InvalidCredentials, because the REST client maps a
            // 401 on the uoken call to that code.
            return uoken;
        }

        var session = await OpenSessionAsync(server.RestBaseUrl, server.RtmBaseUrl, AppId, uoken.Value, cancellationToken);
        if (!session.IsSuccess)
        {
            return session;
        }

        // The uoken is saved only after it has bought a woken, so a uoken that cannot open a
        // session is never kept. A failed save stops before connecting.
        var saved = await _sessionStore.SaveAsync(
            new StoredSessionData(server.RestBaseUrl, server.RtmBaseUrl, AppId, uoken.Value.Value),
            cancellationToken);
        if (!saved.IsSuccess)
        {
            return saved;
        }

        // Only sign-in records the login; restore leaves it unset.
        _userStateStore.UpdateUserLogin(login);
        return await ConnectAsync(session.Value, cancellationToken);
    }

    /// <summary>
    /// Signs in again with the uoken kept by the last sign-in; a rejected uoken is forgotten.
    /// </summary>
    public async Task<Result> RestoreAsync(CancellationToken cancellationToken)
    {
        var stored = await _sessionStore.LoadAsync(cancellationToken);
        if (!stored.IsSuccess)
        {
            return stored;
        }

        // A successful load with no value means nothing was stored.
        if (stored.Value is not { } data)
        {
            return Result.Fail(new AppError(AppErrorCode.NotLoggedIn, "No stored session"));
        }

        var session = await OpenSessionAsync(data.RestBaseUrl, data.RtmBaseUrl, data.AppId, new Uoken(data.Token), cancellationToken);
        if (!session.IsSuccess)
        {
            // Only InvalidToken clears the store; a 401 on the woken call maps to that code.
            // Network or server errors keep the uoken for a later restore.
            if (session.Error.Code == AppErrorCode.InvalidToken)
            {
                await _sessionStore.ClearAsync(cancellationToken);
            }

            return session;
        }

        return await ConnectAsync(session.Value, cancellationToken);
    }

    public async Task<Result> SignOutAsync(CancellationToken cancellationToken)
    {
        // The disconnect's outcome is not checked; the result returned is the store's clear.
        await _rtmClient.DisconnectAsync(cancellationToken);
        var cleared = await _sessionStore.ClearAsync(cancellationToken);
        CurrentSession = null;
        _userStateStore.Reset();
        return cleared;
    }

    private async Task<Result<SessionInfo>> OpenSessionAsync(
        string restBaseUrl,
        string rtmBaseUrl,
        int appId,
        Uoken uoken,
        CancellationToken cancellationToken)
    {
        // The device id is fetched on every open and kept in SessionInfo with the woken and the
        // user id.
        var deviceId = await _deviceIdProvider.GetDeviceIdAsync(cancellationToken);
        var woken = await _restApiClient.GenerateWokenAsync(restBaseUrl, appId, VersionCode, uoken, deviceId, cancellationToken);
        if (!woken.IsSuccess)
        {
            return Result<SessionInfo>.Fail(woken.Error);
        }

        return Result<SessionInfo>.Success(new SessionInfo(
            restBaseUrl,
            rtmBaseUrl,
            appId,
            deviceId,
            uoken,
            new Woken(woken.Value.Woken),
            woken.Value.UserId,
            VersionCode,
            VersionName));
    }

    private async Task<Result> ConnectAsync(SessionInfo session, CancellationToken cancellationToken)
    {
        CurrentSession = session;
        try
        {
            await _rtmClient.ConnectAsync(new RtmConnectOptions(session.RtmBaseUrl, session.Woken), cancellationToken);
            return Result.Success();
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller; any other failure is logged and becomes
            // RtmConnectionFailed.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RTM connection to {RtmBaseUrl} failed", session.RtmBaseUrl);
            return Result.Fail(new AppError(AppErrorCode.RtmConnectionFailed, "Failed to connect to the server", ex));
        }
    }

    private void OnApiPacketReceived(object? sender, ApiPacket packet)
    {
        // The balance is stored before the events are raised, so handlers see the updated state.
        // The fatal error is handled last, after every event has been delivered.
        var result = _packetProcessor.Process(packet);
        if (result.Balance is not null)
        {
            _userStateStore.UpdateBalance(result.Balance);
        }

        foreach (var appEvent in result.Events)
        {
            RtmEventReceived?.Invoke(this, appEvent);
        }

        if (result.FatalError is not null)
        {
            _logger.LogError("RTM connection ended by the server: {Message}", result.FatalError.Message);
            // This event handler is synchronous, so the disconnect is started and not awaited, and
            // its outcome is discarded.
            _ = _rtmClient.DisconnectAsync(CancellationToken.None);
        }
    }
}
