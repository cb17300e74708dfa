namespace Hint.Domain.Balance;

/// <summary>Fuel ("свечи") balance.</summary>
public sealed record UserBalance(decimal Fuel, bool Low);
