// Stand-in for the backend server's real-time endpoint, which can't be had: one ApiPacket per
// binary WebSocket message, each request answered by its response, and the balance pushed at the
// start and after every change of a user's fuel (../shared/protocol.md).
using System.Net.WebSockets;
using adv.srv.api;
using Google.Protobuf;

namespace AdvServer;

public sealed class RtmEndpoint
{
    private readonly AdvState _state;
    private readonly List<Connection> _connections = new();

    public RtmEndpoint(AdvState state)
    {
        _state = state;
    }

    public async Task RunAsync(HttpContext context, string? woken)
    {
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var user = _state.FindByWoken(woken);
        var connection = new Connection(socket, user);
        if (user is null)
        {
            await connection.SendAsync(ApiCmdCode.ErrorScNtf, new ScError { Message = "Unknown woken" });
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Unknown woken", CancellationToken.None);
            return;
        }

        lock (_connections)
        {
            _connections.Add(connection);
        }

        try
        {
            await PushBalanceAsync(user);
            while (await ReceiveAsync(socket) is { } packet)
            {
                await HandleAsync(connection, user, packet);
            }
        }
        catch (WebSocketException)
        {
            // The client went away without a close handshake.
        }
        finally
        {
            lock (_connections)
            {
                _connections.Remove(connection);
            }
        }
    }

    private async Task HandleAsync(Connection connection, AdvUser user, ApiPacket packet)
    {
        switch (packet.Code)
        {
            case ApiCmdCode.FuelRequestAgentsCsReq:
                await connection.SendAsync(ApiCmdCode.FuelRequestAgentsScRsp, _state.GetAgents(user));
                break;
            case ApiCmdCode.FuelRequestsCsReq:
                await connection.SendAsync(ApiCmdCode.FuelRequestsScRsp, _state.GetRequests(user));
                break;
            case ApiCmdCode.FuelRequestCreateCsReq:
                var (created, agent) = _state.CreateRequest(user, CsCreateFuelRequest.Parser.ParseFrom(packet.Data));
                await connection.SendAsync(ApiCmdCode.FuelRequestCreateScRsp, created);
                if (agent is not null)
                {
                    await PushBalanceAsync(user);
                    await PushBalanceAsync(agent);
                }

                break;
            case ApiCmdCode.ChangeTrainerPrefsCsReq:
                var mode = CsChangeTrainerPrefs.Parser.ParseFrom(packet.Data).Mode;
                await connection.SendAsync(ApiCmdCode.ChangeTrainerPrefsScRsp, _state.ChangeTrainerMode(user, mode));
                break;
            case ApiCmdCode.CouponActivateCsReq:
                var activated = _state.ActivateCoupon(user, CsActivateCoupon.Parser.ParseFrom(packet.Data).Code);
                await connection.SendAsync(ApiCmdCode.CouponActivateScRsp, activated);
                if (activated.Success)
                {
                    await PushBalanceAsync(user);
                }

                break;
            case ApiCmdCode.CouponHistoryCsReq:
                await connection.SendAsync(ApiCmdCode.CouponHistoryScRsp, _state.GetCoupons(user));
                break;
            default:
                await connection.SendAsync(ApiCmdCode.ErrorScNtf, new ScError { Message = $"Unknown command {packet.Code}" });
                break;
        }
    }

    /// <summary>Sends the user's balance on each of the user's open connections.</summary>
    private async Task PushBalanceAsync(AdvUser user)
    {
        Connection[] targets;
        lock (_connections)
        {
            targets = _connections.Where(c => c.User == user).ToArray();
        }

        var update = new ScSubDataUpdate { Name = "balance", Data = _state.GetBalance(user).ToByteString() };
        foreach (var target in targets)
        {
            await target.SendAsync(ApiCmdCode.SubDataUpdateScNtf, update);
        }
    }

    /// <summary>Null once the client closes.</summary>
    private static async Task<ApiPacket?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return null;
            }

            message.Write(buffer, 0, received.Count);
            if (received.EndOfMessage)
            {
                return ApiPacket.Parser.ParseFrom(message.ToArray());
            }
        }
    }

    /// <summary>Numbers the server's packets in mn, 1, 2, 3, … per connection, one send at a time.</summary>
    private sealed class Connection(WebSocket socket, AdvUser? user)
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        private long _mn;

        public AdvUser? User { get; } = user;

        public async Task SendAsync(ApiCmdCode code, IMessage message)
        {
            await _sendLock.WaitAsync();
            try
            {
                var packet = new ApiPacket { Code = code, Mn = ++_mn, Data = message.ToByteString() };
                await socket.SendAsync(packet.ToByteArray(), WebSocketMessageType.Binary, true, CancellationToken.None);
            }
            finally
            {
                _sendLock.Release();
            }
        }
    }
}
