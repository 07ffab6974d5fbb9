namespace PublishingERP.Application;

/// <summary>A point-in-time trial balance: ledger accounts with their balances split into a debit- or credit-side
/// column, plus the total debit and total credit. A correctly posted ledger has
/// <see cref="TotalDebit"/> == <see cref="TotalCredit"/>.</summary>
public sealed record TrialBalanceReport(
    string Currency,
    DateOnly? AsOf,
    IReadOnlyList<AccountBalanceRow> Rows,
    decimal TotalDebit,
    decimal TotalCredit)
{
    /// <summary>True when total debits equal total credits (the ledger is balanced) — the double-entry check.</summary>
    public bool IsBalanced => TotalDebit == TotalCredit;
}
