/*
 * Holds per-title profit figures with derived gross profit, margin and an unexplained residual.
 * Report totals are sums over the rows.
 */
using PublishingERP.Domain;

namespace PublishingERP.Application;

public sealed record TitleProfitRow(
    string BookId, string Title, string? AuthorPartyCode, int Editions,
    decimal ReceivedQuantity, decimal ReceivedValue,
    decimal SoldQuantity, decimal Revenue, decimal CostOfSales,
    decimal WriteOffValue,
    decimal StockQuantity, decimal StockValue)
{
    public decimal GrossProfit => Revenue - CostOfSales;
    /// <summary>الربح على الإيراد؛ بلا مبيعات تكون صفرًا لا قسمةً صفريّة.</summary>
    public decimal Margin => Revenue == 0 ? 0 : GrossProfit / Revenue;
    /// <summary>
    /// Received value not covered by sales cost, write-offs or stock: 1000 received, 600 cost, 50
    /// written off and 300 in stock leaves 50.
    /// </summary>
    public decimal Unexplained => ReceivedValue - CostOfSales - WriteOffValue - StockValue;
}

public sealed record TitleProfitReport(IReadOnlyList<TitleProfitRow> Rows)
{
    public decimal Revenue => Rows.Sum(r => r.Revenue);
    public decimal CostOfSales => Rows.Sum(r => r.CostOfSales);
    public decimal GrossProfit => Revenue - CostOfSales;
    public decimal StockValue => Rows.Sum(r => r.StockValue);
}
