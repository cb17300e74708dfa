using System.Net.WebSockets;
using adv.srv.api;
using Google.Protobuf;
using Hint.Domain.Sessions;

namespace Hint.Integration.Backend.Rtm;

/// <summary>
/// One ApiPacket per binary WebSocket message, each way. Every ConnectAsync opens a new socket, so
/// the client can connect again after a disconnect.
/// </summary>
public sealed class RtmClient : IRtmClient
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private ClientWebSocket? _socket;

    public ConnectionState State { get; private set; }

    public long LastMn { get; private set; }

    public event EventHandler<ConnectionState>? StateChanged;

    public event EventHandler<ApiPacket>? ApiPacketReceived;

    public async Task ConnectAsync(RtmConnectOptions options, CancellationToken cancellationToken)
    {
        SetState(ConnectionState.Connecting);
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", $"Bearer {options.Woken.Value}");
        try
        {
            await socket.ConnectAsync(new Uri(options.RtmBaseUrl), cancellationToken);
        }
        catch
        {
            socket.Dispose();
            SetState(ConnectionState.Disconnected);
            throw;
        }

        _socket = socket;
        SetState(ConnectionState.Connected);
        _ = Task.Run(() => ReceiveLoopAsync(socket), CancellationToken.None);
    }

    /// <summary>
    /// Sends the close message; the receive loop ends when the server answers it.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancellationToken)
    {
        var socket = Interlocked.Exchange(ref _socket, null);
        if (socket is null)
        {
            return;
        }

        try
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cancellationToken);
        }
        catch (WebSocketException)
        {
            // The socket is already broken; there is nothing left to close.
        }

        SetState(ConnectionState.Disconnected);
    }

    public async Task SendAsync(ApiCmdCode code, IMessage message, CancellationToken cancellationToken)
    {
        var socket = _socket ?? throw new InvalidOperationException("The RTM connection is not open");
        var packet = new ApiPacket { Code = code, Data = message.ToByteString() };

        // A WebSocket takes one send at a time.
        await _sendLock.WaitAsync(cancellationToken);
        try
        {
            await socket.SendAsync(packet.ToByteArray(), WebSocketMessageType.Binary, true, cancellationToken);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync(CancellationToken.None);
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket)
    {
        var buffer = new byte[8192];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    if (socket.State == WebSocketState.CloseReceived)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    }

                    break;
                }

                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage)
                {
                    continue;
                }

                if (received.MessageType == WebSocketMessageType.Binary)
                {
                    var packet = ApiPacket.Parser.ParseFrom(message.ToArray());
                    LastMn = packet.Mn;
                    ApiPacketReceived?.Invoke(this, packet);
                }

                message.SetLength(0);
            }
        }
        catch (WebSocketException)
        {
            // The connection dropped without a close handshake.
        }
        finally
        {
            socket.Dispose();
            // Only the loop of the current socket reports the end; after DisconnectAsync it has
            // already been reported.
            if (Interlocked.CompareExchange(ref _socket, null, socket) == socket)
            {
                SetState(ConnectionState.Disconnected);
            }
        }
    }

    private void SetState(ConnectionState state)
    {
        if (State == state)
        {
            return;
        }

        State = state;
        StateChanged?.Invoke(this, state);
    }
}
