namespace Hint.Domain.Fuel;

/// <summary>
/// Outcome of creating a transfer request.
///
/// <para><see cref="Code"/> is the recipient code ("Код получателя") of the created request.</para>
/// </summary>
public sealed record FuelRequestCreation(bool Success, string Code);
