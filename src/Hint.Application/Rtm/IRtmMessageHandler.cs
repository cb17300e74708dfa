/*
 * Handler contract exposing an ApiCmdCode and a void method taking a packet and context.
 */
using adv.srv.api;

namespace Hint.Application.Rtm;

public interface IRtmMessageHandler
{
	ApiCmdCode Code { get; }

	void Handle(ApiPacket packet, RtmProcessingContext context);
}
