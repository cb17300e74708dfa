namespace Hint.Domain.Fuel;

/// <summary>
/// A transfer request as shown by the "История переводов" window.
///
/// <para><see cref="Agent"/> is the other account's name; <see cref="Fuel"/> is the transferred amount.</para>
/// </summary>
public sealed record FuelRequestEntry(
    string Code,
    string Agent,
    DateTimeOffset CreatedAt,
    string State,
    long Fuel);
