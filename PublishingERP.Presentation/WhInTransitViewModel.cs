/*
 * Reports dispatches the warehouse service still holds as in transit, one row per dispatch with
 * its number, date, source and destination, copies and days on the road. The base report calls
 * BuildColumns and Build, so each row's cell order must match the column order.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>Dispatches still on their way between warehouses.</summary>
public sealed class WhInTransitViewModel : ReportViewModel
{
    // A warehouse sees only the goods on their way to or from its shelves.
    readonly string? _warehouse;

    public WhInTransitViewModel(ErpSession s, string? warehouse = null) : base(s, "WhInTransit")
    {
        _warehouse = warehouse;
        Start("");
    }

    protected override IReadOnlyList<ReportColumn> BuildColumns() => new[]
    {
        Col("WhTrn.Col.Dispatch", ReportCell.Code, 150, 1.6f), Col("Col.Date", ReportCell.Date, 100, 1.1f),
        Col("WhTrn.Col.From", ReportCell.Text, 170, 1.7f), Col("WhTrn.Col.To", ReportCell.Text, 170, 1.7f),
        Col("WhIssue.Col.Copies", ReportCell.Quantity, 90, .9f), Col("WhIssue.Col.Days", ReportCell.Quantity, 90, .9f),
    };

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        // With no warehouse, every dispatch is kept; otherwise a dispatch counts when the
        // warehouse is either its destination or its source, compared ignoring case.
        var moved = S.Warehouse.InTransit(null).Where(d =>
            _warehouse is null || string.Equals(d.LocationId, _warehouse, StringComparison.OrdinalIgnoreCase)
                               || string.Equals(S.Warehouse.DispatchSource(d), _warehouse,
                                    StringComparison.OrdinalIgnoreCase)).ToList();
        // Days are today's day number minus the dispatch date's, cast to decimal for the Quantity
        // column; a dispatch made three days ago shows 3.
        var rows = moved.Select(d => new object?[]
        {
            d.Number, d.Date,
            S.Warehouse.DispatchSource(d) is { } f ? Names.Location(S, f) : "",
            Names.Location(S, d.LocationId ?? ""),
            d.Lines.Sum(l => l.Quantity),
            (decimal)(S.Today.DayNumber - d.Date.DayNumber)
        }).ToList();
        return (rows, Texts.Format("WhTrn.InTransit.Summary", moved.Count));
    }
}
