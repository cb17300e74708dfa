/*
 * Contract that takes an ApiPacket together with an RtmProcessingContext and returns nothing.
 */
using adv.srv.api;

namespace Hint.Application.Rtm;

public interface IRtmMessageDispatcher
{
	void Dispatch(ApiPacket packet, RtmProcessingContext context);
}
