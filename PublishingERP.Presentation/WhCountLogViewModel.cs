/*
 * Lists stock counts (type code STK) that are draft, approved or cancelled, within the report
 * period, newest first. When a warehouse is given, only that warehouse's counts are listed. Each
 * row gives number, date, location, line count, shortage, surplus, creating user and a status
 * text, in the same order as the columns from BuildColumns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// «سجل الجرد» — every «جرد مخزني», or, when a warehouse is given, that warehouse's
/// only: what was missing, what was over, and who counted it.
/// </summary>
public sealed class WhCountLogViewModel : ReportViewModel
{
    private readonly string? _warehouse;

    public WhCountLogViewModel(ErpSession s, string? warehouse = null) : base(s, "WhCountLog")
    {
        // Assigned before Start runs, so the warehouse filter is already in place for anything
        // Start builds.
        _warehouse = warehouse;
        Start("");
    }

    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() => new[]
    {
        Col("Col.Document", ReportCell.Code, 150, 1.6f),
        Col("Col.Date", ReportCell.Date, 100, 1.1f),
        Col("Col.Location", ReportCell.Text, 170, 1.7f),
        Col("WhCount.Col.Lines", ReportCell.Quantity, 90, 0.9f),
        Col("WhCount.Col.Short", ReportCell.Quantity, 90, 0.9f),
        Col("WhCount.Col.Over", ReportCell.Quantity, 90, 0.9f),
        Col("WhCount.Col.By", ReportCell.Code, 100, 1f),
        Col("WhIssue.Col.State", ReportCell.Text, 190, 1.9f),
    };

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        // The warehouse match ignores case. A null From or To leaves that end of the period open,
        // and both bounds are inclusive. Documents with the same date sort by Id, descending and
        // ordinal.
        var counts = S.Kernel.Documents.All
            .Where(d => d.Type.Code == "STK")
            .Where(d => d.Status is DocumentStatus.Draft or DocumentStatus.Approved
                or DocumentStatus.Cancelled)
            .Where(d => _warehouse == null || string.Equals(d.LocationId, _warehouse, StringComparison.OrdinalIgnoreCase))
            .Where(d => From is null || d.Date >= From)
            .Where(d => To is null || d.Date <= To)
            .OrderByDescending(d => d.Date)
            .ThenByDescending(d => d.Id, StringComparer.Ordinal)
            .ToList();

        return (counts.Select(d => new object?[]
        {
            d.Number ?? "",
            d.Date,
            Names.Location(S, d.LocationId ?? ""),
            (decimal)d.Lines.Count,
            d.Lines.Where(l => l.Quantity < 0).Sum(l => -l.Quantity),
            d.Lines.Where(l => l.Quantity > 0).Sum(l => l.Quantity),
            d.Created.UserId,
            StateOf(d),
        }).ToList(), Texts.Format("WhCount.Log.Summary", counts.Count));
    }

    /// <summary>
    /// Drafts, and any status not matched above, fall to the pending text; approved counts embed
    /// their document number.
    /// </summary>
    internal static string StateOf(Document d) => d.Status switch
    {
        DocumentStatus.Approved => Texts.Format("WhCount.State.Approved", Display.Isolate(d.Number)),
        DocumentStatus.Cancelled => Texts.Get("WhCount.State.Cancelled"),
        _ => Texts.Get("WhCount.State.Pending"),
    };
}
