/*
 * Parses the update's data as a SubDataBalance and stores its fuel, cast to decimal, and its low
 * flag as the context's balance, replacing any balance set earlier for the same packet.
 */
using adv.srv.api;
using Hint.Domain.Balance;

namespace Hint.Application.Rtm.SubData;

public sealed class BalanceSubDataUpdateHandler : ISubDataUpdateHandler
{
    public string Name => "balance";

    public void Handle(ScSubDataUpdate update, RtmProcessingContext context)
    {
        var balance = SubDataBalance.Parser.ParseFrom(update.Data);
        context.Balance = new UserBalance((decimal)balance.Fuel, balance.Low);
    }
}
