/*
 * Lists distributors that hold stock but have sent no recent sales statement. Build passes the
 * session's inventory, documents, currency, today's date and the day count from Number(1) to
 * StockReports.IdleDistributors, then maps each result row onto the seven columns declared in
 * BuildColumns, in the same order.
 */
using System.Collections.Generic;
using System.Linq;
using PublishingERP.Application;

namespace PublishingERP.Presentation;

/// <summary>Distributors holding stock that have sent no sales statement for a given number of days.</summary>
public sealed class IdleDistributorsViewModel : ReportViewModel
{
    public IdleDistributorsViewModel(ErpSession s) : base(s, "IdleDistributors")
    {
        Start("60");
    }

    public override string? NumberLabel => Texts.Get("Rep.Days.NoStatement");

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Card.Code", ReportCell.Code, 110, 1.2f),
        Col("Rep.Col.Distributor", ReportCell.Text, 0, 2.8f),
        Col("Rep.Col.Held", ReportCell.Quantity, 115, 1.2f),
        Col("Col.Value", ReportCell.Money, 135, 1.4f),
        Col("Rep.Col.LastStatement", ReportCell.Text, 130, 1.4f),
        Col("Rep.Col.LastDelivery", ReportCell.Date, 110, 1.2f),
        Col("Rep.Col.IdleDaysDist", ReportCell.Count, 125, 1.2f)
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        var rows = StockReports.IdleDistributors(S.Kernel.Inventory, S.Kernel.Documents, S.Currency, S.Today,
            Number(1));
        // A distributor that has never sent a statement gets the localized never-reported text
        // instead of a date, so the last-statement column is declared as Text rather than Date.
        return (rows.Select(r => new object?[]
                {
                    r.DistributorCode, PartyName(r.DistributorCode), r.Quantity, r.Value,
                    r.LastSale is { } lastSale ? Display.Date(lastSale) : Texts.Get("Rep.NeverReported"),
                    r.LastDelivery, r.IdleDays
                }).ToList(),
            Texts.Format("Rep.Sum.IdleDistributors", rows.Count, Display.Isolate(Display.AsQuantity(rows.Sum(r => r.Quantity))),
                Money(rows.Sum(r => r.Value))));
    }
}
