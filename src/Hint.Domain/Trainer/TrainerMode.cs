namespace Hint.Domain.Trainer;

/// <summary>The trainer mode the user runs in; Unspecified until one is known.</summary>
public enum TrainerMode
{
    Unspecified,
    Light,
    Pro,
}
