/*
 * Runs the client's application services end to end, with the REST backend replaced by the Backend
 * method and the real-time connection replaced by FakeRtmClient, both handed to
 * TestSupport.BuildServices. Most tests begin with SignedInAsync, which signs in through
 * AppSessionManager against that backend. They then push server packets with rtm.Receive, or
 * script replies with rtm.Answer, and check what the services and IUserStateStore expose. xUnit
 * creates a new instance for every test, so _requests and _acceptedUoken start fresh each time,
 * and a test may change _acceptedUoken partway through.
 */
using System.Net;
using System.Text;
using adv.srv.api;
using Google.Protobuf;
using Hint.Application.Abstractions.Servers;
using Hint.Application.Services;
using Hint.Application.Services.Servers;
using Hint.Common;
using Hint.Common.Security.Session;
using Hint.Domain.Auth;
using Hint.Domain.Balance;
using Hint.Domain.Coupons;
using Hint.Domain.Fuel;
using Hint.Domain.Sessions;
using Hint.Integration.Backend.Rtm;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using TrainerMode = Hint.Domain.Trainer.TrainerMode;

namespace Hint.Tests;

public sealed class ApplicationTests
{
    /// <summary>
    /// SignIn_ConnectsWithTheWoken checks RtmBaseUrl against the connect options, and RestBaseUrl
    /// and RtmBaseUrl against the stored session data.
    /// </summary>
    private static readonly ServerOption Server = new("backend.test", "http://backend.test", "ws://backend.test/Adv", "test");

    /// <summary>
    /// Holds every request's Authorization header and body, in the order they were sent, so
    /// LogUpload_SendsTheArchiveWithTheSessionsWoken can inspect the last one.
    /// </summary>
    private readonly List<(string? Authorization, string Body)> _requests = new();
    /// <summary>
    /// The woken route succeeds only while the request body carries this value. Restore switches it
    /// to "u2" so that the stored "u1" is refused.
    /// </summary>
    private string _acceptedUoken = "u1";

    /// <summary>The backend's REST answers: "secret" is the password, _acceptedUoken the valid uoken.</summary>
    private HttpResponseMessage Backend(HttpRequestMessage request)
    {
        // Matching is done on substrings of the body, so these routes only match camelCase JSON
        // with no space around the colon; for example, the password secret must appear as
        // "password":"secret".
        var body = request.Content?.ReadAsStringAsync().Result ?? string.Empty;
        _requests.Add((request.Headers.Authorization?.ToString(), body));
        // Any other path, or a body that does not match, gets 401. That is how a wrong password
        // and a refused uoken are produced. The logs route answers 204 whatever the header.
        return request.RequestUri!.AbsolutePath switch
        {
            "/api/auth/uoken" when body.Contains("\"password\":\"secret\"") => Json("{\"uoken\":\"u1\"}"),
            "/api/auth/woken" when body.Contains($"\"uoken\":\"{_acceptedUoken}\"") => Json("{\"woken\":\"w1\",\"userId\":7}"),
            "/api/logs" => new HttpResponseMessage(HttpStatusCode.NoContent),
            _ => new HttpResponseMessage(HttpStatusCode.Unauthorized)
        };
    }

    private static HttpResponseMessage Json(string json)
        => new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// The login " alice " is passed with spaces; SignIn_ConnectsWithTheWoken later expects
    /// "alice", which shows the login is trimmed. Passing result.ToString() to Assert.True puts the
    /// failure's text into the assertion message.
    /// </summary>
    private async Task<(ServiceProvider Services, FakeRtmClient Rtm)> SignedInAsync()
    {
        var rtm = new FakeRtmClient();
        var services = TestSupport.BuildServices(rtm, Backend);
        var result = await services.GetRequiredService<AppSessionManager>().SignInAsync(Server, " alice ", "secret", default);
        Assert.True(result.IsSuccess, result.ToString());
        return (services, rtm);
    }

    [Fact]
    public void ServerCatalog_ListsTheProductionHostsOverTls()
    {
        var servers = new ServerCatalog().GetAll();

        // Checks the order of the labels, and that the first entry pairs an https REST base with a
        // wss real-time base ending in /Adv.
        Assert.Equal(["Europe", "Hong Kong", "Hong Kong 2", "United States"], servers.Select(s => s.Label));
        Assert.Equal(new ServerOption("eu.service.example", "https://eu.service.example", "wss://eu.service.example/Adv", "Europe"), servers[0]);
    }

    [Fact]
    public void UserStateStore_RaisesChangedOnlyForNewValues_ButAlwaysOnReset()
    {
        var store = new UserStateStore();
        var changes = 0;
        store.Changed += (_, _) => changes++;

        // Trace: the first balance raises Changed (1). The identical second balance does not.
        store.UpdateBalance(new UserBalance(5, false));
        store.UpdateBalance(new UserBalance(5, false));
        // " alice " is trimmed and raises Changed (2). The following "alice" equals the stored
        // value, so the count stays at 2.
        store.UpdateUserLogin(" alice ");
        store.UpdateUserLogin("alice");
        Assert.Equal(2, changes);
        Assert.Equal("alice", store.Snapshot.UserLogin);

        // Reset raises Changed even when the store is already reset, so two calls take the count
        // from 2 to 4.
        store.Reset();
        store.Reset();
        Assert.Equal(4, changes);
        Assert.Null(store.Snapshot.Balance);
    }

    [Fact]
    public async Task SignIn_ConnectsWithTheWoken_AndKeepsTheUoken()
    {
        var (services, rtm) = await SignedInAsync();
        await using var _ = services;
        var session = services.GetRequiredService<AppSessionManager>();

        Assert.Equal(ConnectionState.Connected, session.ConnectionState);
        // The connection must use the woken "w1" returned by the woken route, not the uoken.
        Assert.Equal(new RtmConnectOptions(Server.RtmBaseUrl, new Woken("w1")), rtm.ConnectedWith);
        Assert.Equal(7, session.CurrentSession!.UserId);
        Assert.Equal(32, session.CurrentSession.DeviceId.Length);
        Assert.Equal("alice", services.GetRequiredService<IUserStateStore>().Snapshot.UserLogin);
        var stored = await services.GetRequiredService<ISessionStore>().LoadAsync(default);
        // The stored data keeps the uoken "u1", not the woken; RestoreAsync later exchanges it for
        // a new woken.
        Assert.Equal(new StoredSessionData(Server.RestBaseUrl, Server.RtmBaseUrl, AppSessionManager.AppId, "u1"), stored.Value);
    }

    [Fact]
    public async Task SignIn_WithAWrongPassword_FailsWithInvalidCredentials_AndDoesNotConnect()
    {
        var rtm = new FakeRtmClient();
        await using var services = TestSupport.BuildServices(rtm, Backend);
        var session = services.GetRequiredService<AppSessionManager>();

        var result = await session.SignInAsync(Server, "alice", "wrong", default);

        Assert.Equal(AppErrorCode.InvalidCredentials, result.Error.Code);
        Assert.Null(session.CurrentSession);
        Assert.Null(rtm.ConnectedWith);
    }

    [Fact]
    public async Task Restore_ReconnectsFromTheStoredUoken_AndForgetsARejectedOne()
    {
        // Signs in, then disposes the first provider. The test relies on the stored session
        // outliving that provider so that the next provider can restore from it.
        await (await SignedInAsync()).Services.DisposeAsync();

        var rtm = new FakeRtmClient();
        await using (var services = TestSupport.BuildServices(rtm, Backend))
        {
            var session = services.GetRequiredService<AppSessionManager>();
            Assert.True((await session.RestoreAsync(default)).IsSuccess);
            Assert.Equal(new Uoken("u1"), session.CurrentSession!.Uoken);
            Assert.Equal(ConnectionState.Connected, session.ConnectionState);
        }

        // From here the stored "u1" no longer matches. The first RestoreAsync fails with
        // InvalidToken, and the second finds nothing stored, which shows the refused uoken was
        // removed.
        _acceptedUoken = "u2";
        await using (var services = TestSupport.BuildServices(new FakeRtmClient(), Backend))
        {
            var session = services.GetRequiredService<AppSessionManager>();
            Assert.Equal(AppErrorCode.InvalidToken, (await session.RestoreAsync(default)).Error.Code);
            Assert.Equal(AppErrorCode.NotLoggedIn, (await session.RestoreAsync(default)).Error.Code);
        }
    }

    [Fact]
    public async Task SignOut_DisconnectsAndForgetsTheSession()
    {
        var (services, _) = await SignedInAsync();
        await using var __ = services;
        var session = services.GetRequiredService<AppSessionManager>();

        Assert.True((await session.SignOutAsync(default)).IsSuccess);

        Assert.Equal(ConnectionState.Disconnected, session.ConnectionState);
        Assert.Null(session.CurrentSession);
        // After sign-out the login reads as an empty string, not null.
        Assert.Equal(string.Empty, services.GetRequiredService<IUserStateStore>().Snapshot.UserLogin);
        Assert.Equal(AppErrorCode.NotLoggedIn, (await session.RestoreAsync(default)).Error.Code);
    }

    [Fact]
    public async Task Packets_ReachTheFuelServiceAndTheUserState()
    {
        var (services, rtm) = await SignedInAsync();
        await using var _ = services;
        var fuel = services.GetRequiredService<IFuelRequestService>();
        IReadOnlyList<FuelAgent>? agents = null;
        fuel.AgentsReceived += (_, received) => agents = received;

        // The agent name " bob " must arrive trimmed as "bob".
        rtm.Receive(ApiCmdCode.FuelRequestAgentsScRsp, new ScGetAgentsForFuelRequestRsp { Agents = { new AgentInfo { Id = 2, Name = " bob " } } });
        // Requests are listed newest first by Created: "old" at 1000 and "new" at 2000 come out as
        // "new", "old".
        rtm.Receive(ApiCmdCode.FuelRequestsScRsp, new ScGetFuelRequestsRsp
        {
            Frs = { new FuelRequestInfo { Code = "old", Created = 1000 }, new FuelRequestInfo { Code = "new", Created = 2000 } }
        });
        // The balance notification's double 5.5 is expected to surface as the decimal 5.5m
        // together with its Low flag.
        rtm.Receive(ApiCmdCode.SubDataUpdateScNtf, new ScSubDataUpdate
        {
            Name = "balance",
            Data = new SubDataBalance { Fuel = 5.5, Low = true }.ToByteString()
        });

        Assert.Equal([new FuelAgent(2, "bob")], agents);
        Assert.Equal(["new", "old"], fuel.Requests.Select(r => r.Code));
        Assert.Equal(new UserBalance(5.5m, true), services.GetRequiredService<IUserStateStore>().Snapshot.Balance);
    }

    [Fact]
    public async Task AHandlerThatThrows_LeavesTheNextPacketProcessed()
    {
        var (services, rtm) = await SignedInAsync();
        await using var _ = services;
        var fuel = services.GetRequiredService<IFuelRequestService>();

        // Raw bytes that the agents handler is expected to fail on, going by the test's name. The
        // next packet must still be handled.
        rtm.Receive(new ApiPacket { Code = ApiCmdCode.FuelRequestAgentsScRsp, Data = ByteString.CopyFrom(0xFF, 0xFF) });
        rtm.Receive(ApiCmdCode.FuelRequestAgentsScRsp, new ScGetAgentsForFuelRequestRsp { Agents = { new AgentInfo { Id = 3 } } });

        // Only the second packet's agent is kept, and an agent sent without a Name gets an empty
        // string.
        Assert.Equal([new FuelAgent(3, string.Empty)], fuel.Agents);
    }

    [Fact]
    public async Task ErrorNotification_EndsTheConnection()
    {
        var (services, rtm) = await SignedInAsync();
        await using var _ = services;

        // A single error notification is enough to leave the session Disconnected.
        rtm.Receive(ApiCmdCode.ErrorScNtf, new ScError { Message = "bye" });

        Assert.Equal(ConnectionState.Disconnected, services.GetRequiredService<AppSessionManager>().ConnectionState);
    }

    [Fact]
    public async Task TrainerModeAndCouponCalls_CompleteFromTheirAnswers()
    {
        var (services, rtm) = await SignedInAsync();
        await using var _ = services;
        var coupons = services.GetRequiredService<ICouponService>();
        // The fake answers each request code with the paired reply and returns null for other
        // codes. The coupon reply echoes the request's code, which lets the test see what was
        // actually sent.
        rtm.Answer = (code, message) => code switch
        {
            ApiCmdCode.ChangeTrainerPrefsCsReq => (ApiCmdCode.ChangeTrainerPrefsScRsp, new ScChangeTrainerPrefsRsp { Success = true }),
            ApiCmdCode.CouponActivateCsReq => (ApiCmdCode.CouponActivateScRsp, new ScActivateCouponRsp { Success = true, Code = ((CsActivateCoupon)message).Code }),
            ApiCmdCode.CouponHistoryCsReq => (ApiCmdCode.CouponHistoryScRsp, new ScGetActivatedCouponsRsp
            {
                Coupons = { new CouponInfo { Activated = 1000, Code = "A", Fuel = 1 }, new CouponInfo { Activated = 2000, Code = "B", Fuel = 2 } }
            }),
            _ => null
        };

        var mode = await services.GetRequiredService<ITrainerModeService>().ChangeModeAsync(TrainerMode.Pro, default);
        var activation = await coupons.ActivateCouponAsync("  GIFT ", default);
        var history = await coupons.GetActivatedCouponsAsync(default);

        Assert.True(mode.Value.Success);
        // "  GIFT " comes back as "GIFT", so the code is trimmed before it is sent.
        Assert.Equal(new CouponActivation(true, "GIFT"), activation.Value);
        // History is ordered by Activated, newest first: A at 1000 and B at 2000 come out as B, A.
        Assert.Equal(["B", "A"], history.Value.Select(c => c.Code));
    }

    [Fact]
    public async Task Coupons_RefuseABlankCode_AndWorkOnlyInASession()
    {
        var (services, rtm) = await SignedInAsync();
        await using var _ = services;
        var coupons = services.GetRequiredService<ICouponService>();

        // A blank code is refused with ValidationError before anything reaches the connection.
        Assert.Equal(AppErrorCode.ValidationError, (await coupons.ActivateCouponAsync("  ", default)).Error.Code);
        Assert.Empty(rtm.Sent);

        await services.GetRequiredService<AppSessionManager>().SignOutAsync(default);
        // Once signed out, the call fails with RtmConnectionFailed and still sends nothing.
        Assert.Equal(AppErrorCode.RtmConnectionFailed, (await coupons.GetActivatedCouponsAsync(default)).Error.Code);
        Assert.Empty(rtm.Sent);
    }

    [Fact]
    public async Task LogUpload_SendsTheArchiveWithTheSessionsWoken()
    {
        var (services, _) = await SignedInAsync();
        await using var __ = services;

        // A zip stores its entry names uncompressed in its headers, so the entry names below can
        // be found as plain text in the multipart body.
        var result = await services.GetRequiredService<ISessionLogUploadService>().UploadAsync(["line"], " ", default);

        Assert.True(result.IsSuccess, result.ToString());
        var (authorization, body) = _requests.Last();
        Assert.Equal("Bearer w1", authorization);
        Assert.Contains("filename=desktop-logs.zip", body);
        Assert.Contains("session.json", body);
        Assert.Contains("websocket-logs.txt", body);
    }
}
