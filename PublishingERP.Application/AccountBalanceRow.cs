using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>One account's balance for the chart-of-accounts report: its placement in the debit- or credit-side
/// column plus the signed net.</summary>
public sealed record AccountBalanceRow(
    string Code,
    string Name,
    AccountType Type,
    bool IsPostable,
    string? ParentCode,
    decimal Debit,
    decimal Credit)
{
    /// <summary>The signed net (<see cref="Debit"/> − <see cref="Credit"/>).</summary>
    public decimal Net => Debit - Credit;
}
