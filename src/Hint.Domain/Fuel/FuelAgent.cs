namespace Hint.Domain.Fuel;

/// <summary>A counterparty of a transfer.</summary>
public sealed record FuelAgent(long Id, string Name);
