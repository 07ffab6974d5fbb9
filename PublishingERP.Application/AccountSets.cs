using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// The account-selection rules the screens must not each re-derive: a
/// <b>treasury</b> picker (cash + bank + the notes) and an <b>expense</b>
/// picker (postable expense-type accounts) — neither of which may silently
/// demand one fixed account in each of Egypt's two chart systems.
/// </summary>
public static class AccountSets
{
    /// <summary>
    /// The <b>treasury</b> accounts a receipt / disbursement can be made
    /// against: the cash, bank and bill accounts <i>as the catalogue
    /// configures them</i> — the mapped anchors plus every postable
    /// account hanging from one of their parents (the configured bank
    /// <i>sub</i>-accounts included), party sub-ledgers excluded.
    /// </summary>
    public static IReadOnlyList<Account> Treasury(
        ChartOfAccounts chart, AccountMapping mapping, PostingEngine posting)
    {
        // Only the roles the mapping actually configures become anchors, so an unmapped Notes or
        // Bank role is skipped rather than failing the picker.
        var anchors = new[] { "Cash", "Bank", "Notes.Receivable", "Notes.Payable" }
            .Where(mapping.IsMapped)
            .Select(r => chart.Get(mapping.Resolve(r)))
            .ToList();
        // Parents are compared case-insensitively, and a root anchor without a parent contributes
        // nothing, so only its own code qualifies.
        var parents = anchors.Select(a => a.ParentCode).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Sub-ledger accounts under a treasury parent are still excluded below, so party balances
        // never appear as cash or bank.
        var party = posting.PartyAccounts;

        // Ordinal code order keeps the picker stable regardless of chart insertion order.
        return chart.All
            .Where(a => a.IsPostable && !party.Contains(a.Code)
                        && (anchors.Any(x => x.Code == a.Code) || (a.ParentCode is not null && parents.Contains(a.ParentCode))))
            .OrderBy(a => a.Code, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The <b>expense / cost-invoice</b> accounts an invoice's lines
    /// debit: every postable <see cref="AccountType.Expense"/> account,
    /// minus the stock <c>COGS</c> account when the mapping carries one.
    /// </summary>
    public static IReadOnlyList<Account> Expenses(ChartOfAccounts chart, AccountMapping mapping)
    {
        // When COGS is unmapped, the comparison against null matches no account code, so every
        // postable expense account is offered.
        var cogs = mapping.IsMapped("COGS") ? mapping.Resolve("COGS") : null;
        return chart.All
            .Where(a => a.IsPostable && a.Type == AccountType.Expense
                        && !string.Equals(a.Code, cogs, StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.Code, StringComparer.Ordinal)
            .ToList();
    }
}
