using adv.srv.api;
using Google.Protobuf;
using Hint.Application.Rtm.SubData;
using Hint.Common;

namespace Hint.Application.Rtm;

/// <summary>
/// A response: parsed into its message and raised as an event for the services.
/// </summary>
public sealed class RtmResponseHandler : IRtmMessageHandler
{
    private readonly MessageParser _parser;

    public RtmResponseHandler(ApiCmdCode code, MessageParser parser)
    {
        Code = code;
        _parser = parser;
    }

    public ApiCmdCode Code { get; }

    public void Handle(ApiPacket packet, RtmProcessingContext context)
        => context.AddEvent(new RtmAppEvent(packet.Code, _parser.ParseFrom(packet.Data)));
}

/// <summary>
/// A sub-data update: handed on by its name.
/// </summary>
public sealed class SubDataUpdateMessageHandler : IRtmMessageHandler
{
    private readonly ISubDataUpdateDispatcher _dispatcher;

    public SubDataUpdateMessageHandler(ISubDataUpdateDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public ApiCmdCode Code => ApiCmdCode.SubDataUpdateScNtf;

    public void Handle(ApiPacket packet, RtmProcessingContext context)
        => _dispatcher.Dispatch(ScSubDataUpdate.Parser.ParseFrom(packet.Data), context);
}

/// <summary>
/// A server error: fatal for the connection.
/// </summary>
public sealed class ErrorMessageHandler : IRtmMessageHandler
{
    public ApiCmdCode Code => ApiCmdCode.ErrorScNtf;

    public void Handle(ApiPacket packet, RtmProcessingContext context)
        => context.FatalError = new AppError(AppErrorCode.ServerError, ScError.Parser.ParseFrom(packet.Data).Message);
}
