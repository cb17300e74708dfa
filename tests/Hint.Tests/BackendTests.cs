/*
 * Tests AdvRestApiClient against a StubHttpHandler that answers each request through a function,
 * and RtmClient against a real loopback WebSocket server built on HttpListener. The REST tests
 * check the exact JSON that is posted and how status codes, unreadable bodies, thrown exceptions
 * and unsupported schemes become AppErrorCode values. The RTM test runs one request and answer
 * exchange, then closes from the server side and checks that the client reports the disconnect.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using adv.srv.api;
using Google.Protobuf;
using Hint.Common;
using Hint.Domain.Auth;
using Hint.Domain.Sessions;
using Hint.Integration.Backend.Models;
using Hint.Integration.Backend.Rest;
using Hint.Integration.Backend.Rtm;
using Xunit;

namespace Hint.Tests;

public sealed class BackendTests
{
    /// <summary>
    /// Every request goes to respond; the base URL is passed on each call instead.
    /// </summary>
    private static AdvRestApiClient RestClient(Func<HttpRequestMessage, HttpResponseMessage> respond)
        => new(new HttpClient(new StubHttpHandler(respond)));

    [Fact]
    public async Task RestClient_PostsCamelCaseJson_AndReadsTheAnswer()
    {
        string? body = null;
        var client = RestClient(request =>
        {
            Assert.Equal("http://backend.test/api/auth/woken", request.RequestUri!.ToString());
            body = request.Content!.ReadAsStringAsync().Result;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"woken\":\"w1\",\"userId\":7}") };
        });

        var result = await client.GenerateWokenAsync("http://backend.test", 1, 2, new Uoken("u1"), "device", default);

        Assert.Equal(new WokenResponseDto("w1", 7), result.Value);
        // Fields are camelCase, appear in argument order and carry no whitespace.
        Assert.Equal("{\"appId\":1,\"versionCode\":2,\"uoken\":\"u1\",\"deviceId\":\"device\"}", body);
    }

    [Theory]
    [InlineData("uoken", HttpStatusCode.Unauthorized, "", AppErrorCode.InvalidCredentials)]
    [InlineData("woken", HttpStatusCode.Unauthorized, "", AppErrorCode.InvalidToken)]
    [InlineData("woken", HttpStatusCode.InternalServerError, "boom", AppErrorCode.ServerError)]
    [InlineData("woken", HttpStatusCode.OK, "not json", AppErrorCode.Unexpected)]
    public async Task RestClient_MapsFailingAnswers(string call, HttpStatusCode status, string answer, AppErrorCode expected)
    {
        // Each case answers every request with the given status and body. A 401 on the uoken call
        // maps to InvalidCredentials, but on the woken call to InvalidToken. A 500 maps to
        // ServerError, and a 200 whose body is not JSON maps to Unexpected.
        var client = RestClient(_ => new HttpResponseMessage(status) { Content = new StringContent(answer) });

        Result result = call == "uoken"
            ? await client.GenerateUokenAsync("http://backend.test", 1, 1, "alice", "wrong", default)
            : await client.GenerateWokenAsync("http://backend.test", 1, 1, new Uoken("u1"), "device", default);

        Assert.Equal(expected, result.Error.Code);
        if (expected == AppErrorCode.ServerError)
        {
            // For ServerError, the response body "boom" must become the error's message.
            Assert.Equal("boom", result.Error.Message);
        }
    }

    [Fact]
    public async Task RestClient_ReportsNoAnswerAndABadHost()
    {
        var sent = 0;
        var client = RestClient(_ =>
        {
            sent++;
            throw new HttpRequestException("refused");
        });

        // The handler throws HttpRequestException, which must come back as NetworkError rather
        // than escape the call.
        var noAnswer = await client.SendRegistrationCodeAsync("http://backend.test", "r1", default);
        var badHost = await client.UploadLogsAsync("ftp://backend.test", "w1", "logs.zip", [1], default);

        Assert.Equal(AppErrorCode.NetworkError, noAnswer.Error.Code);
        Assert.Equal(AppErrorCode.InvalidHost, badHost.Error.Code);
        // The ftp base URL is refused as InvalidHost before any request is made, so the handler
        // runs only once.
        Assert.Equal(1, sent);
    }

    [Fact]
    public async Task RtmClient_ExchangesPackets_AndDisconnectsWhenTheServerCloses()
    {
        // Binding to port 0 lets the operating system pick a free port, which is read back and
        // then released for HttpListener to take.
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The server accepts one WebSocket and reads one message into a 1024-byte buffer, parsing
        // only the received count. It replies with Mn 5, closes, and returns the Authorization
        // header and the request for the later assertions.
        var server = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var authorization = context.Request.Headers["Authorization"];
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            var buffer = new byte[1024];
            var received = await socket.ReceiveAsync(buffer, default);
            var request = ApiPacket.Parser.ParseFrom(buffer, 0, received.Count);
            var answer = new ApiPacket { Code = ApiCmdCode.CouponActivateScRsp, Mn = 5, Data = new ScActivateCouponRsp { Success = true }.ToByteString() };
            await socket.SendAsync(answer.ToByteArray(), WebSocketMessageType.Binary, true, default);
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
            return (authorization, request);
        });

        await using var client = new RtmClient();
        // The events fire from the client's receive loop, so TaskCompletionSource turns them into
        // awaitable tasks; TrySetResult ignores any later events.
        var packet = new TaskCompletionSource<ApiPacket>();
        var disconnected = new TaskCompletionSource();
        client.ApiPacketReceived += (_, received) => packet.TrySetResult(received);
        client.StateChanged += (_, state) =>
        {
            if (state == ConnectionState.Disconnected)
            {
                disconnected.TrySetResult();
            }
        };

        await client.ConnectAsync(new RtmConnectOptions($"ws://127.0.0.1:{port}/Adv", new Woken("w1")), default);
        Assert.Equal(ConnectionState.Connected, client.State);
        await client.SendAsync(ApiCmdCode.CouponActivateCsReq, new CsActivateCoupon { Code = "GIFT" }, default);

        // The 10-second timeouts make a stalled exchange fail the test instead of hanging it.
        var (authorization, request) = await server.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Bearer w1", authorization);
        Assert.Equal(ApiCmdCode.CouponActivateCsReq, request.Code);
        Assert.Equal("GIFT", CsActivateCoupon.Parser.ParseFrom(request.Data).Code);
        Assert.True(ScActivateCouponRsp.Parser.ParseFrom((await packet.Task.WaitAsync(TimeSpan.FromSeconds(10))).Data).Success);
        // The client keeps the Mn of the last packet it received, here the server's 5.
        Assert.Equal(5, client.LastMn);
        // The server's CloseAsync must make the client raise StateChanged with Disconnected.
        await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(ConnectionState.Disconnected, client.State);
    }

    private static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }
}
