/*
 * Two period reports over warehouse counts, each narrowed to an optional warehouse and to the
 * inherited From and To dates. The log gives one row per count with its line quantities summed.
 * The differences report flattens counts into their lines and keeps only lines with damage or a
 * shortage. In both, the values in each row array are in the same order as the columns that
 * BuildColumns declares.
 */
using PublishingERP.Application;
using PublishingERP.Domain;
using System.Collections.Generic;
using System.Linq;

namespace PublishingERP.Presentation;

/// <summary>
/// Every count in the period, posted or not, each with the party it answers, so a specific
/// count is found without opening the period one day at a time.
/// </summary>
public sealed class WhReceiptLogViewModel : ReportViewModel
{
    private readonly string? _warehouse;

    public WhReceiptLogViewModel(ErpSession s, string? warehouse = null)
        : base(s, "WhReceiptLog")
    {
        // The warehouse is stored before Start runs, so anything Start does already sees the
        // filter.
        _warehouse = warehouse;
        Start();
    }

    public override bool HasPeriod => true;

    /// <summary>
    /// Nine columns, matching the nine values that Build puts in each row, in the same order.
    /// </summary>
    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("WhRcv.Col.Count", ReportCell.Code, 150, 1.6f), Col("Col.Date", ReportCell.Date, 100, 1.1f),
        Col("WhRcv.Col.Order", ReportCell.Code, 150, 1.6f), Col("WhIssue.Col.Party", ReportCell.Text, 190, 2.0f),
        Col("Col.Location", ReportCell.Text, 150, 1.5f),
        Col("WhRcv.Col.Sound", ReportCell.Quantity, 80, 0.8f), Col("WhRcv.Col.Damaged", ReportCell.Quantity, 80, 0.8f),
        Col("WhRcv.Col.Short", ReportCell.Quantity, 80, 0.8f), Col("WhIssue.Col.State", ReportCell.Text, 190, 1.9f),
    ];

    protected override (IReadOnlyList<object[]> Rows, string Summary) Build()
    {
        // Both date bounds are inclusive, and a missing bound skips its check, so with only From
        // set every count from that date on is kept.
        var counts = S.Warehouse.Counts(_warehouse)
            .Where(d => From is not { } from || d.Date >= from)
            .Where(d => To is not { } to || d.Date <= to)
            .ToList();
        var rows = counts.Select(d =>
        {
            // Quantities are totals over the count's lines, for example sound lines of 10 and 5
            // show as 15; a count without an order gets empty order and party cells.
            var lines = WarehouseOperations.LinesOf(d);
            var order = S.Warehouse.OrderOf(d);
            return new object[]
            {
                d.Number,
                d.Date,
                order?.Number ?? "",
                order is null ? "" : ReceiptText.Party(S, order),
                d.LocationId is null ? "" : Names.Location(S, d.LocationId),
                lines.Sum(l => l.Sound), lines.Sum(l => l.Damaged), lines.Sum(l => l.Short),
                ReceiptText.State(S, d),
            };
        }).ToList();
        // The summary number is how many counts passed the filter, which equals the row count
        // here.
        return (rows, Texts.Format("WhRcv.Log.Summary", counts.Count));
    }
}

/// <summary>One row per count line with a shortage or damage.</summary>
public sealed class WhReceiptDiffsViewModel : ReportViewModel
{
    private readonly string? _warehouse;

    public WhReceiptDiffsViewModel(ErpSession s, string? warehouse = null)
        : base(s, "WhReceiptDiffs")
    {
        _warehouse = warehouse;
        Start();
    }

    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("WhRcv.Col.Count", ReportCell.Code, 150, 1.6f), Col("Col.Date", ReportCell.Date, 100, 1.1f),
        Col("WhRcv.Col.Order", ReportCell.Code, 150, 1.6f), Col("Col.Item", ReportCell.Text, 220, 2.4f),
        Col("WhRcv.Col.Expected", ReportCell.Quantity, 80, 0.8f), Col("WhRcv.Col.Sound", ReportCell.Quantity, 80, 0.8f),
        Col("WhRcv.Col.Damaged", ReportCell.Quantity, 80, 0.8f), Col("WhRcv.Col.Short", ReportCell.Quantity, 80, 0.8f),
        Col("WhIssue.Col.State", ReportCell.Text, 190, 1.9f),
    ];

    protected override (IReadOnlyList<object[]> Rows, string Summary) Build()
    {
        var lines = S.Warehouse.Counts(_warehouse)
            .Where(d => From is not { } from || d.Date >= from)
            .Where(d => To is not { } to || d.Date <= to)
            .SelectMany(d => WarehouseOperations.LinesOf(d)
                .Where(l => l.Damaged != 0 || l.Short != 0)
                .Select(l => (Count: d, Line: l)))
            .ToList();
        var rows = lines.Select(x => new object[]
        {
            x.Count.Number,
            x.Count.Date,
            S.Warehouse.OrderOf(x.Count)?.Number ?? "",
            S.Kernel.Inventory.FindItem(x.Line.ItemId) is { } it ? Names.Of(it) : x.Line.ItemId,
            x.Line.Expected, x.Line.Sound, x.Line.Damaged, x.Line.Short,
            ReceiptText.State(S, x.Count),
        }).ToList();
        // Here the summary counts lines, not counts, so one count with three faulty lines adds
        // three.
        return (rows, Texts.Format("WhRcv.Diffs.Summary", lines.Count));
    }
}
