/*
 * Offers the accounts that posting also treats as treasury, labelled "code — name". The default is
 * the choice matching the Cash mapping, compared case-insensitively. Otherwise it is the first
 * choice, or null when the list is empty.
 */
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>Treasury accounts as choices, with the mapped Cash account as the default.</summary>
public static class TreasuryText
{
    public static IReadOnlyList<Choice<string>> Choices(ErpSession s) =>
        s.ExpenseInvoices.TreasuryAccounts()
            .Where(a => s.Posting.IsTreasuryAccount(a.Code))
            .Select(a => new Choice<string>(a.Code, $"{a.Code} — {Names.Of(a)}"))
            .ToList();

    public static Choice<string>? Default(ErpSession s, IReadOnlyList<Choice<string>> choices)
    {
        var cash = s.Kernel.Mapping.IsMapped("Cash")
            ? s.Kernel.Mapping.Resolve("Cash") : null;
        return choices.FirstOrDefault(c => string.Equals(c.Value, cash, StringComparison.OrdinalIgnoreCase))
            ?? choices.FirstOrDefault();
    }
}
