/*
 * Handler contract named by a string, taking an ScSubDataUpdate and a processing context.
 */
using adv.srv.api;

namespace Hint.Application.Rtm.SubData;

public interface ISubDataUpdateHandler
{
	string Name { get; }

	void Handle(ScSubDataUpdate update, RtmProcessingContext context);
}
