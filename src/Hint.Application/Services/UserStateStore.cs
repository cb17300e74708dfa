/*
 * Holds the user's state as one immutable UserStateSnapshot that each setter replaces under a lock
 * using a record with-expression. A setter that receives the value already held returns without
 * changes. Otherwise it stamps UpdatedAtUtc and raises Changed with the new snapshot after
 * releasing the lock. Readers therefore always get a whole snapshot, never a half-updated one.
 */
using Hint.Domain.Balance;
using Hint.Domain.Trainer;

namespace Hint.Application.Services;

public sealed class UserStateStore : IUserStateStore
{
    private readonly object _sync = new();
    /// <summary>
    /// Replaced whole on every change and never mutated, so a snapshot handed out stays valid.
    /// </summary>
    private UserStateSnapshot _snapshot = CreateEmpty();

    public UserStateSnapshot Snapshot
    {
        get
        {
            lock (_sync)
            {
                return _snapshot;
            }
        }
    }

    public event EventHandler<UserStateSnapshot>? Changed;

    public void UpdateBalance(UserBalance balance)
    {
        UserStateSnapshot snapshot;
        lock (_sync)
        {
            // Uses the balance type's equality, so two equal balances, or null against null, cause
            // no update or event.
            if (Equals(_snapshot.Balance, balance))
            {
                return;
            }

            // Every accepted change refreshes UpdatedAtUtc, in this and each setter below.
            snapshot = _snapshot with { Balance = balance, UpdatedAtUtc = DateTimeOffset.UtcNow };
            _snapshot = snapshot;
        }

        // Raised outside the lock on the caller's thread, so a handler can read Snapshot or call a
        // setter without blocking on _sync.
        Changed?.Invoke(this, snapshot);
    }

    public void UpdateUserLogin(string? userLogin)
    {
        // Null becomes empty and whitespace is trimmed, so " abc " after "abc" counts as no
        // change. The comparison is ordinal and case-sensitive.
        var normalized = userLogin?.Trim() ?? string.Empty;
        UserStateSnapshot snapshot;
        lock (_sync)
        {
            if (StringComparer.Ordinal.Equals(_snapshot.UserLogin, normalized))
            {
                return;
            }

            snapshot = _snapshot with { UserLogin = normalized, UpdatedAtUtc = DateTimeOffset.UtcNow };
            _snapshot = snapshot;
        }

        Changed?.Invoke(this, snapshot);
    }

    public void UpdateUserUuid(string? userUuid)
    {
        // Normalized the same way as the login: trimmed, null to empty, compared ordinally.
        var normalized = userUuid?.Trim() ?? string.Empty;
        UserStateSnapshot snapshot;
        lock (_sync)
        {
            if (StringComparer.Ordinal.Equals(_snapshot.UserUuid, normalized))
            {
                return;
            }

            snapshot = _snapshot with { UserUuid = normalized, UpdatedAtUtc = DateTimeOffset.UtcNow };
            _snapshot = snapshot;
        }

        Changed?.Invoke(this, snapshot);
    }

    public void SetServiceOn(bool serviceOn)
    {
        UserStateSnapshot snapshot;
        lock (_sync)
        {
            if (_snapshot.ServiceOn == serviceOn)
            {
                return;
            }

            snapshot = _snapshot with { ServiceOn = serviceOn, UpdatedAtUtc = DateTimeOffset.UtcNow };
            _snapshot = snapshot;
        }

        Changed?.Invoke(this, snapshot);
    }

    public void SetCanToggleProMode(bool canToggle)
    {
        UserStateSnapshot snapshot;
        lock (_sync)
        {
            if (_snapshot.CanToggleProMode == canToggle)
            {
                return;
            }

            snapshot = _snapshot with { CanToggleProMode = canToggle, UpdatedAtUtc = DateTimeOffset.UtcNow };
            _snapshot = snapshot;
        }

        Changed?.Invoke(this, snapshot);
    }

    public void UpdateTrainerMode(TrainerMode mode)
    {
        UserStateSnapshot snapshot;
        lock (_sync)
        {
            if (_snapshot.TrainerMode == mode)
            {
                return;
            }

            snapshot = _snapshot with { TrainerMode = mode, UpdatedAtUtc = DateTimeOffset.UtcNow };
            _snapshot = snapshot;
        }

        Changed?.Invoke(this, snapshot);
    }

    /// <summary>
    /// Unlike the setters, Reset always raises Changed, even when the state is already empty.
    /// </summary>
    public void Reset()
    {
        var snapshot = CreateEmpty();
        lock (_sync)
        {
            _snapshot = snapshot;
        }

        Changed?.Invoke(this, snapshot);
    }

    /// <summary>
    /// The empty state has no balance, empty login and uuid, both flags false and mode Unspecified,
    /// stamped with the current time.
    /// </summary>
    private static UserStateSnapshot CreateEmpty()
        => new(null, string.Empty, string.Empty, false, false, TrainerMode.Unspecified, DateTimeOffset.UtcNow);
}
