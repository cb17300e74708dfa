/*
 * Contract that turns one ApiPacket into an RtmPacketProcessingResult, synchronously.
 */
using adv.srv.api;
using Hint.Application.Services;

namespace Hint.Application.Interfaces;

public interface IRtmPacketProcessor
{
	RtmPacketProcessingResult Process(ApiPacket packet);
}
