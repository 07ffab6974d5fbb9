namespace PublishingERP.Application;

/// <summary>
/// Bilan — actifs, passifs, capitaux propres.
/// Règle d'équilibre : TotalAssets == TotalLiabilities + TotalEquity + PeriodResult.
/// </summary>
public sealed record BalanceSheetReport(
    string Currency,
    DateOnly? AsOf,
    IReadOnlyList<FinancialLine> Assets,
    decimal TotalAssets,
    IReadOnlyList<FinancialLine> Liabilities,
    decimal TotalLiabilities,
    IReadOnlyList<FinancialLine> Equity,
    decimal TotalEquity,
    decimal PeriodResult)
{
    /// <summary>
    /// Folds the period result into the right-hand side, so a profit adds to it and a loss
    /// (negative) reduces it before comparing with assets.
    /// </summary>
    public decimal TotalEquityAndLiabilities => TotalLiabilities + TotalEquity + PeriodResult;
    /// <summary>
    /// Exact decimal equality with no tolerance: totals rounded differently on each side will
    /// report unbalanced.
    /// </summary>
    public bool IsBalanced => TotalAssets == TotalEquityAndLiabilities;
}
