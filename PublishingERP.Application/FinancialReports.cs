/*
 * Records that carry report results: a party statement with a derived closing balance, and an
 * income statement whose profit figures are computed from its stored totals.
 */
using PublishingERP.Domain;
namespace PublishingERP.Application;
/// <summary>
/// Closing balance example: Opening 100, TotalDebit 50, TotalCredit 30 gives 120.
/// </summary>
public sealed record PartyStatement(string PartyCode, decimal Opening, IReadOnlyList<PartyStatementRow> Rows,
    decimal TotalDebit, decimal TotalCredit)
{ public decimal Closing => Opening + TotalDebit - TotalCredit; }

public sealed record FinancialLine(string Code, string Name, int Depth, decimal Amount, bool IsGroup);

public sealed record IncomeStatementReport(
    string Currency, DateOnly? From, DateOnly? To,
    IReadOnlyList<FinancialLine> Revenue, decimal TotalRevenue,
    decimal Cogs,
    IReadOnlyList<FinancialLine> Expenses, decimal TotalExpenses,
    bool HasCogs,
    IReadOnlyList<FinancialLine> OperatingCosts, decimal TotalOperatingCosts, bool HasOperatingCosts)
{
    /// <summary>مجمل الربح = الإيرادات − تكلفة البضاعة المباعة.</summary>
    public decimal GrossProfit => TotalRevenue - Cogs;
    public decimal ProfitAfterOperatingCosts => GrossProfit - TotalOperatingCosts;
    /// <summary>صافي الربح/الخسارة بعد المصروفات.</summary>
    public decimal OperatingProfit => NetProfit;
    /// <summary>باقي المصروفات بخلاف البضاعة المباعة وتكاليف التشغيل.</summary>
    public decimal OtherExpenses => TotalExpenses - Cogs - TotalOperatingCosts;

    /// <summary>
    /// Uses TotalExpenses directly, so it equals GrossProfit minus TotalOperatingCosts minus
    /// OtherExpenses.
    /// </summary>
    public decimal NetProfit => TotalRevenue - TotalExpenses;
}
