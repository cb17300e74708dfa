/*
 * Contract that accepts an ScSubDataUpdate with an RtmProcessingContext and returns nothing.
 */
using adv.srv.api;

namespace Hint.Application.Rtm.SubData;

public interface ISubDataUpdateDispatcher
{
	void Dispatch(ScSubDataUpdate update, RtmProcessingContext context);
}
