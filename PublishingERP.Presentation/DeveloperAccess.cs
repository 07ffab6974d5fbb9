using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// Whether the developer has presented the password this run. It unlocks what others may not
/// do, such as resetting the company's data. Three wrong attempts in a row lock out for a while,
/// so the password cannot be ground out by trying them on the spot.
/// </summary>
public sealed class DeveloperAccess
{
    /// <summary>
    /// The wait only begins after the third miss in a row; a success clears the count.
    /// </summary>
    public static readonly TimeSpan Lockout = TimeSpan.FromMinutes(5);
    public const int MaxAttempts = 3;

    private readonly IClock _clock;
    private int _failures;
    private DateTime? _lockedUntil;

    public DeveloperAccess(IClock clock) => _clock = clock;

    /// <summary>The stored password hash; none until the first one is chosen.</summary>
    public string? Key { get; set; }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(Key);
    public bool IsUnlocked { get; private set; }

    /// <summary>Minutes left on a lockout; zero when attempts are possible.</summary>
    public int LockedMinutes =>
        _lockedUntil is { } until && until > _clock.UtcNow ? (int)Math.Ceiling((until - _clock.UtcNow).TotalMinutes) : 0;

    public DeveloperUnlock TryUnlock(string? password)
    {
        // While locked, even the right password is refused and no further failure is counted.
        if (LockedMinutes > 0)
        {
            return DeveloperUnlock.Locked;
        }

        // Trimmed so stray spaces from pasting do not fail; an empty or blank entry counts as a
        // failure.
        password = password?.Trim();
        if (IsConfigured && !string.IsNullOrEmpty(password) && PasswordHasher.Verify(password, Key!))
        {
            _failures = 0;
            _lockedUntil = null;
            IsUnlocked = true;
            return DeveloperUnlock.Unlocked;
        }

        // A wrong attempt also drops an unlock gained earlier.
        IsUnlocked = false;
        if (++_failures < MaxAttempts)
        {
            return DeveloperUnlock.Wrong;
        }

        // Reset to zero so after the lockout the next three attempts start afresh.
        _failures = 0;
        _lockedUntil = _clock.UtcNow + Lockout;
        return DeveloperUnlock.Locked;
    }

    /// <summary>
    /// Turned off each time the developer's screen closes, so passing the password again is
    /// always a deliberate step rather than something left open behind it.
    /// </summary>
    public void Lock() => IsUnlocked = false;
}
