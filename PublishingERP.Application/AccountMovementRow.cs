using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>One account's movement inside a dated window: opening (pre-window) balance, debit, credit and the
/// resulting closing balance, plus the account classification for debit-nature-aware display.</summary>
public sealed record AccountMovementRow(
    string Code,
    string Name,
    AccountType Type,
    decimal Opening,
    decimal Debit,
    decimal Credit)
{
    /// <summary>Closing balance = opening + debit − credit.</summary>
    public decimal Closing => Opening + Debit - Credit;

    /// <summary>True when the account actually moved in the window (debit or credit non-zero), so callers can hide
    /// dormant accounts.</summary>
    public bool Moved => Debit != 0m || Credit != 0m;
}
