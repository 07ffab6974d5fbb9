namespace PublishingERP.Application;

/// <summary>An account movement (statement) for a dated window: every ledger account's opening balance before the
/// window, the window's debit and credit, and the resulting closing balance, with totals over all rows.</summary>
public sealed record AccountMovementReport(
    string Currency,
    DateOnly? From,
    DateOnly? To,
    IReadOnlyList<AccountMovementRow> Rows)
{
    /// <summary>Total of the opening balances.</summary>
    public decimal TotalOpening => Rows.Sum(r => r.Opening);

    /// <summary>Total debit movement in the window.</summary>
    public decimal TotalDebit => Rows.Sum(r => r.Debit);

    /// <summary>Total credit movement in the window.</summary>
    public decimal TotalCredit => Rows.Sum(r => r.Credit);

    /// <summary>Total closing balances.</summary>
    public decimal TotalClosing => Rows.Sum(r => r.Closing);

    /// <summary>True when the opening total is zero, the window's debit equals its credit and the closing total is
    /// zero.</summary>
    public bool IsBalanced => TotalOpening == 0m && TotalDebit == TotalCredit && TotalClosing == 0m;
}
