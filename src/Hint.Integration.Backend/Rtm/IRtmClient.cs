/*
 * Defines a realtime client contract: callers connect with options, send protobuf messages tagged
 * with an ApiCmdCode, and learn of incoming ApiPacket values and ConnectionState changes through
 * events. The factory creates the clients, which are async-disposable.
 */
using adv.srv.api;
using Google.Protobuf;
using Hint.Domain.Sessions;

namespace Hint.Integration.Backend.Rtm;

public interface IRtmClient : IAsyncDisposable
{
    ConnectionState State { get; }

    long LastMn { get; }

    event EventHandler<ConnectionState>? StateChanged;

    event EventHandler<ApiPacket>? ApiPacketReceived;

    Task ConnectAsync(RtmConnectOptions options, CancellationToken cancellationToken);

    Task DisconnectAsync(CancellationToken cancellationToken);

    Task SendAsync(ApiCmdCode code, IMessage message, CancellationToken cancellationToken);
}

public interface IRtmClientFactory
{
    IRtmClient Create();
}
