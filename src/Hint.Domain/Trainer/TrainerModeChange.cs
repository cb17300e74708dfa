namespace Hint.Domain.Trainer;

/// <summary>Success/error result of a trainer mode-change request.</summary>
public sealed record TrainerModeChange(bool Success, string Error)
{
    /// <summary>True when the request did not succeed but carried no error text: not a failure.</summary>
    public bool IsAlreadyApplied => !Success && string.IsNullOrWhiteSpace(Error);
}
