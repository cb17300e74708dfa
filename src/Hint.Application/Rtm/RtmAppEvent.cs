using adv.srv.api;
using Google.Protobuf;

namespace Hint.Application.Rtm;

/// <summary>
/// A parsed server message that the session raises to the services.
/// </summary>
public sealed record RtmAppEvent(ApiCmdCode Code, IMessage Payload);
