/*
 * The store that AppSessionManager feeds with the balance and the login and clears with Reset on
 * sign-out. Readers get whole snapshot records rather than single fields.
 */
using Hint.Domain.Balance;
using Hint.Domain.Trainer;

namespace Hint.Application.Services;

/// <summary>
/// The signed-in user's state as one snapshot; Changed carries each new snapshot.
/// </summary>
public interface IUserStateStore
{
    UserStateSnapshot Snapshot { get; }

    event EventHandler<UserStateSnapshot>? Changed;

    void UpdateBalance(UserBalance balance);

    void UpdateUserLogin(string? userLogin);

    void UpdateUserUuid(string? userUuid);

    void SetServiceOn(bool serviceOn);

    void SetCanToggleProMode(bool canToggle);

    void UpdateTrainerMode(TrainerMode mode);

    void Reset();
}

/// <summary>
/// Balance is nullable: it stays null until a balance has been stored, and the example prints
/// "none" for it.
/// </summary>
public sealed record UserStateSnapshot(
    UserBalance? Balance,
    string UserLogin,
    string UserUuid,
    bool ServiceOn,
    bool CanToggleProMode,
    TrainerMode TrainerMode,
    DateTimeOffset UpdatedAtUtc);
