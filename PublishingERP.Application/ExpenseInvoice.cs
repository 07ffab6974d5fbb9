using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>An expense / cost invoice input. Lines <b>debit</b> the
/// selected expense accounts (the chart is treasury- and
/// accounting-system-independent, so there is no fixed "purchases"
/// account); <see cref="Tax"/> is the total input VAT; the remainder
/// is credited to the supplier (a liability), or to a treasury
/// account for a cash expense.</summary>
/// <param name="SupplierCode">The supplier sub-ledger the remainder
/// credits; when null the mapping's configured main supplier
/// (<c>Suppliers.Main</c>) is used. A cash expense ignores it.</param>
public sealed record ExpenseInvoice(
    DateOnly Date,
    string Description,
    IReadOnlyList<ExpenseLine> Lines,
    decimal Tax = 0m,
    string? SupplierCode = null,
    string? TreasuryAccount = null,
    string? Reference = null);
