/*
 * Reports completed return inspections for one warehouse, or all, within the chosen period, one
 * row per inspection with the return it settled, its party, location, sound and damaged totals and
 * note. HasPeriod turns on the From and To filter that Build applies.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>Checks made in, with what the shelf kept and what was damaged.</summary>
public sealed class WhReturnLogViewModel : ReportViewModel
{
    // A warehouse sees only its own checks-in.
    readonly string? _warehouse;

    public WhReturnLogViewModel(ErpSession s, string? warehouse = null) : base(s, "WhReturnLog")
    {
        _warehouse = warehouse;
        Start("");
    }
    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() => new[]
    {
        Col("WhRet.Col.Inspection", ReportCell.Code, 150, 1.6f), Col("Col.Date", ReportCell.Date, 100, 1.1f),
        Col("WhRet.Col.Return", ReportCell.Code, 150, 1.6f), Col("WhIssue.Col.Party", ReportCell.Text, 190, 2f),
        Col("Col.Location", ReportCell.Text, 150, 1.5f),
        Col("WhRcv.Col.Sound", ReportCell.Quantity, 80, .8f), Col("WhRcv.Col.Damaged", ReportCell.Quantity, 80, .8f),
        Col("WhRcv.Col.Note", ReportCell.Text, 200, 2f),
    };

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        // Both ends are inclusive and either may be null for an open end, so a period ending on a
        // given day keeps inspections dated that day.
        var inspections = S.Warehouse.Inspections(_warehouse)
            .Where(d => (From is null || d.Date >= From) && (To is null || d.Date <= To)).ToList();
        var rows = inspections.Select(d =>
        {
            var lines = WarehouseOperations.InspectionLines(d);
            // The first reference that resolves to a stored document is taken as the return; when
            // none resolves, its number and party cells stay empty.
            var returnDoc = d.References.Select(r => S.Kernel.Documents.Find(r)).FirstOrDefault(x => x is not null);
            return new object?[]
            {
                d.Number, d.Date, returnDoc?.Number ?? "", returnDoc is null ? "" : ReceiptText.Party(S, returnDoc),
                d.LocationId is null ? "" : Names.Location(S, d.LocationId),
                lines.Sum(l => l.Sound), lines.Sum(l => l.Damaged), WarehouseOperations.NoteOf(d) ?? ""
            };
        }).ToList();
        return (rows, Texts.Format("WhRet.Log.Summary", inspections.Count));
    }
}
