/*
 * Builds the stock and movement reports, each a sealed ReportViewModel that calls Start in its
 * constructor, declares its grid through BuildColumns and fills it through Build. Build fetches
 * records from StockReports or from the session's print orders. It maps each record to an object
 * array whose positions must match the declared columns one for one. It then formats a summary
 * line of counts and totals through Texts.Format. Reports that override HasPeriod to true pass
 * From and To to their query, and LowStock can be pinned to one location.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

// =====================================================================
//   التقارير التي تعرض مخزوناً أو حركة على نسخ
// ---------------------------------------------------------------------
public sealed class StockValuationViewModel : ReportViewModel
{
    public StockValuationViewModel(ErpSession s) : base(s, "StockValuation") { Start(); }

    protected override IReadOnlyList<ReportColumn> BuildColumns() => new[]
    {
        Col("Card.Code", ReportCell.Code, width: 130, weight: 1.4f),
        Col("Col.Item", ReportCell.Text, 0, 3f),
        Col("Rep.Col.Own", ReportCell.Quantity, 115, 1.2f),
        Col("Rep.Col.Consigned", ReportCell.Quantity, 115, 1.2f),
        Col("Rep.Col.TotalQuantity", ReportCell.Quantity, 105, 1.2f),
        Col("Col.AverageCost", ReportCell.Money, 125, 1.3f),
        Col("Col.Value", ReportCell.Money, 140, 1.5f)
    };

    protected override (IReadOnlyList<object[]> Rows, string Summary) Build()
    {
        // The summary sums Quantity and Value over the same rows shown in the grid, so the totals
        // always agree with the visible lines.
        var rows = StockReports.Valuation(S.Kernel.Inventory);
        // Each array follows the seven columns in order: code, name, own, consigned, total,
        // average cost, value; the item id fills the Code column and ItemName supplies the display
        // name.
        return (rows.Select(r => (object[])
        [
            r.ItemId,
            ItemName(r.ItemId),
            r.Own,
            r.Consigned,
            r.Quantity,
            r.AverageCost,
            r.Value
        ]).ToList(),
            Texts.Format("Rep.Sum.Valuation", rows.Count,
                Display.Isolate(Display.AsQuantity(rows.Sum(r => r.Quantity))), Money(rows.Sum(r => r.Value))));
    }
}

/// <summary>عناوين لم تُبَع منذ عدد الأيام المحدَّد.</summary>
public sealed class SlowBooksViewModel : ReportViewModel
{
    /// <summary>
    /// "90" is passed to Start as text.
    /// </summary>
    public SlowBooksViewModel(ErpSession s) : base(s, "SlowBooks") { Start("90"); }

    public override string NumberLabel => Texts.Get("Rep.Days.NoSale");

    protected override IReadOnlyList<ReportColumn> BuildColumns() => new[]
    {
        Col("Card.Code", ReportCell.Code, width: 130, weight: 1.4f),
        Col("Rep.Col.Book", ReportCell.Text, 0, 3f),
        Col("Col.Quantity", ReportCell.Quantity, 105, 1.1f),
        Col("Col.Value", ReportCell.Money, 135, 1.4f),
        Col("Rep.Col.LastSale", ReportCell.Text, 130, 1.4f),
        Col("Rep.Col.IdleDays", ReportCell.Count, 120, 1.1f)
    };

    protected override (IReadOnlyList<object[]> Rows, string Summary) Build()
    {
        // S.Today and the value from Number(1) are passed to StockReports.Slow along with
        // inventory and documents.
        var rows = StockReports.Slow(
            S.Kernel.Inventory, S.Kernel.Documents, S.Today, Number(1));
        // LastSale may be null, and the cell then shows the Rep.NeverSold text instead of a date.
        // This is why the LastSale column is declared as Text rather than Date.
        return (rows.Select(r => (object[])
        [
            r.ItemId,
            ItemName(r.ItemId),
            r.Quantity,
            r.Value,
            r.LastSale is { } d ? Display.Date(d) : Texts.Get("Rep.NeverSold"),
            r.IdleDays
        ]).ToList(),
            Texts.Format("Rep.Sum.Slow", rows.Count,
                Display.Isolate(Display.AsQuantity(rows.Sum(r => r.Quantity))),
                Money(rows.Sum(r => r.Value))));
    }
}

/// <summary>عناوين رصيدها دون الحد المحدَّد.</summary>
public sealed class LowStockViewModel : ReportViewModel
{
    /// <summary>مدة المبيعات الأخيرة بالأيام.</summary>
    public const int Window = 90;

    /// <summary>الموقع الثابت حين تُفتح من شاشة الموقع.</summary>
    private readonly string? _warehouse;

    /// <summary>
    /// A null warehouse reports across all locations; a non-null one pins the report to that
    /// location.
    /// </summary>
    public LowStockViewModel(ErpSession s, string? warehouse = null)
        : base(s, "LowStock")
    {
        // The field is assigned before Start runs, so any override reached from Start already sees
        // the pinned location.
        _warehouse = warehouse;
        // "100" is the starting threshold text, and the warehouse is handed to Start together with
        // it.
        Start("100", warehouse);
    }

    public override string NumberLabel => Texts.Get("Rep.Threshold");

    /// <summary>
    /// With no pinned warehouse there is no choice label; with one, the label reads as a location.
    /// </summary>
    public override string? ChoiceLabel => _warehouse is null ? null : Texts.Get("Stock.Location");

    /// <summary>الموقع محدَّد ولا يتغيّر: يُعرض فقط.</summary>
    public override IReadOnlyList<Choice<string>> Choices =>
        _warehouse is null ? [] : [new Choice<string>(_warehouse, Names.Location(S, _warehouse))];

    /// <summary>
    /// The same location name as the single entry in Choices, so the fixed text and the list agree.
    /// </summary>
    public override string? FixedChoiceText => _warehouse is null ? null : Names.Location(S, _warehouse);

    protected override IReadOnlyList<ReportColumn> BuildColumns()
    {
        var columns = new List<ReportColumn>
        {
            Col("Card.Code", ReportCell.Code, width: 130, weight: 1.4f),
            Col("Rep.Col.Book", ReportCell.Text, 0, 3f),
            Col("Rep.Col.Own", ReportCell.Quantity, 120, 1.2f)
        };
        // The Consigned column exists only when no warehouse is pinned. Build drops r.Consigned
        // under the same test, so both stay at six or five cells.
        if (_warehouse is null)
            columns.Add(Col("Rep.Col.Consigned", ReportCell.Quantity, 120, 1.2f));
        // This column is built directly with new ReportColumn rather than Col because its header
        // is formatted with Window. Example: Window 90 goes into the Rep.Col.SoldRecently text.
        columns.Add(new ReportColumn(
            Texts.Format("Rep.Col.SoldRecently", Window), ReportCell.Quantity, 140, 1.3f));
        columns.Add(Col("Rep.Col.OnOrder", ReportCell.Quantity, 120, 1.2f));
        return columns;
    }

    protected override (IReadOnlyList<object[]> Rows, string Summary) Build()
    {
        // The threshold comes from Number(0). Window bounds the recent-sales period, and the print
        // orders feed the OnOrder quantity.
        var rows = StockReports.Low(
            S.Kernel.Inventory, S.Kernel.Documents, S.Kernel.Catalog, S.PrintOrders.Orders(),
            S.Today, Number(0), Window, _warehouse);
        // The summary counts rows with Own <= 0 and rows with OnOrder > 0. Example: Own 0, 5, -2
        // with OnOrder 0, 10, 0 gives three rows, two out of stock and one on order.
        return (rows.Select(r => _warehouse is null
            ? (object[])
                [r.ItemId, ItemName(r.ItemId), r.Own, r.Consigned, r.SoldRecently, r.OnOrder]
            : [r.ItemId, ItemName(r.ItemId), r.Own, r.SoldRecently, r.OnOrder]).ToList(),
            Texts.Format("Rep.Sum.Low", rows.Count,
                rows.Count(r => r.Own <= 0), rows.Count(r => r.OnOrder > 0)));
    }
}

// =====================================================================
//   سجلات الحركة والطباعة
// ---------------------------------------------------------------------

/// <summary>التسويات المخزنية.</summary>
public sealed class StockAdjustmentsViewModel : ReportViewModel
{
    public StockAdjustmentsViewModel(ErpSession s) : base(s, "StockAdjustments") { Start(); }

    /// <summary>
    /// Turns on the period, so From and To bound the adjustments queried in Build.
    /// </summary>
    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() => new[]
    {
        Col("Col.Date", ReportCell.Date, width: 100, weight: 1.2f),
        Col("Col.Document", ReportCell.Code, width: 150, weight: 1.8f),
        Col("Rep.Col.Kind", ReportCell.Text, width: 150, weight: 1.6f),
        Col("Col.Item", ReportCell.Text, 0, 2.6f),
        Col("Col.Location", ReportCell.Text, width: 150, weight: 1.6f),
        Col("Rep.Col.Surplus", ReportCell.Quantity, 90, 1f),
        Col("Rep.Col.Shortage", ReportCell.Quantity, 90, 1f),
        Col("Col.Value", ReportCell.Money, 125, 1.4f)
    };

    protected override (IReadOnlyList<object[]> Rows, string Summary) Build()
    {
        var rows = StockReports.Adjustments(S.Kernel.Inventory, S.Kernel.Documents, From, To);
        // QuantityIn and QuantityOut pass through Blank, so a zero side shows as an empty cell
        // instead of 0. The summary then sums Value twice: first over rows with QuantityOut > 0
        // (shortage), then over rows with QuantityIn > 0 (surplus). A row with both sides non-zero
        // adds to both totals.
        return (rows.Select(r => (object[])
        [
            r.Date,
            r.Number,
            DataText.Of(r.TypeName),
            ItemName(r.ItemId),
            LocationName(r.LocationId),
            Blank(r.QuantityIn),
            Blank(r.QuantityOut),
            r.Value
        ]).ToList(),
            Texts.Format("Rep.Sum.Adjustments", rows.Count,
                Money(rows.Where(r => r.QuantityOut > 0).Sum(r => r.Value)),
                Money(rows.Where(r => r.QuantityIn > 0).Sum(r => r.Value))));
    }

    /// <summary>
    /// Example: 0 maps to null and 3 stays 3. It is internal static, so other types in the assembly
    /// can call it without an instance.
    /// </summary>
    internal static decimal? Blank(decimal q) => q == 0 ? null : q;
}

/// <summary>تحويلات النسخ بين المواقع.</summary>
public sealed class TransferRegisterViewModel : ReportViewModel
{
    public TransferRegisterViewModel(ErpSession s) : base(s, "TransferRegister") { Start(); }

    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() => new[]
    {
        Col("Col.Date", ReportCell.Date, width: 100, weight: 1.2f),
        Col("Col.Document", ReportCell.Code, width: 150, weight: 1.8f),
        Col("Col.Item", ReportCell.Text, 0, 2.8f),
        Col("Rep.Col.FromLocation", ReportCell.Text, width: 180, weight: 1.8f),
        Col("Rep.Col.ToLocation", ReportCell.Text, width: 180, weight: 1.8f),
        Col("Col.Quantity", ReportCell.Quantity, 100, 1.1f),
        Col("Col.Value", ReportCell.Money, 125, 1.4f)
    };

    protected override (IReadOnlyList<object[]> Rows, string Summary) Build()
    {
        // Transfers within From and To. Each row names both the source and the destination
        // location through LocationName.
        var rows = StockReports.Transfers(S.Kernel.Inventory, S.Kernel.Documents, From, To);
        // The summary gives only the row count and total quantity; there is no value total
        // although each row carries Value.
        return (rows.Select(r => (object[])
        [
            r.Date,
            r.Number,
            ItemName(r.ItemId),
            LocationName(r.FromLocationId),
            LocationName(r.ToLocationId),
            r.Quantity,
            r.Value
        ]).ToList(),
            Texts.Format("Rep.Sum.Transfers", rows.Count,
                Display.Isolate(Display.AsQuantity(rows.Sum(r => r.Quantity)))));
    }
}

/// <summary>سجل الطبعات: كل طبعة مع عدد نسخها وما استلم منها ومن طبعها.</summary>
public sealed class EditionRegisterViewModel : ReportViewModel
{
    public EditionRegisterViewModel(ErpSession s) : base(s, "EditionRegister") { Start(); }

    protected override IReadOnlyList<ReportColumn> BuildColumns() => new[]
    {
        Col("Card.Code", ReportCell.Code, width: 120, weight: 1.3f),
        Col("Rep.Col.Book", ReportCell.Text, 0, 2.4f),
        Col("Rep.Col.Edition", ReportCell.Text, width: 170, weight: 1.8f),
        Col("Rep.Col.Isbn", ReportCell.Code, width: 150, weight: 1.7f),
        Col("Rep.Col.PrintRun", ReportCell.Count, 85, 1f),
        Col("Rep.Col.Received", ReportCell.Quantity, 85, 1f),
        Col("Rep.Col.LastReceipt", ReportCell.Date, width: 100, weight: 1.2f),
        Col("Rep.Col.Printer", ReportCell.Text, width: 150, weight: 1.6f),
        Col("Rep.Col.OnHand", ReportCell.Quantity, 85, 1f)
    };

    protected override (IReadOnlyList<object[]> Rows, string Summary) Build()
    {
        // Editions combines catalog, inventory and documents into one row per edition, with run
        // size, received, last receipt, printer and on-hand.
        var rows = StockReports.Editions(S.Kernel.Catalog, S.Kernel.Inventory, S.Kernel.Documents);
        return (rows.Select(r =>
        {
            // The edition is loaded once per row and used for both its name and its Isbn. The book
            // name falls back to the raw BookId when FindBook finds nothing.
            var e = S.Kernel.Catalog.GetEdition(r.EditionId);
            return (object[])
            [
                r.EditionId,
                S.Kernel.Catalog.FindBook(r.BookId) is { } b ? Names.Of(b) : r.BookId,
                Names.Of(e),
                e.Isbn,
                r.PrintRun,
                r.Received,
                r.LastReceipt,
                PartyName(r.PrinterCode),
                r.OnHand
            ];
        }).ToList(),
            Texts.Format("Rep.Sum.Editions", rows.Count,
                Display.Isolate(Display.AsQuantity(rows.Sum(r => r.Received))),
                Display.Isolate(Display.AsQuantity(rows.Sum(r => r.OnHand)))));
    }
}

/// <summary>طلبات الطباعة التي بقي منها شيء لم يصل بعد.</summary>
public sealed class OpenPrintOrdersViewModel : ReportViewModel
{
    public OpenPrintOrdersViewModel(ErpSession s) : base(s, "OpenPrintOrders") { Start(); }

    protected override IReadOnlyList<ReportColumn> BuildColumns() => new[]
    {
        Col("Col.Document", ReportCell.Code, width: 150, weight: 1.8f),
        Col("Col.Date", ReportCell.Date, width: 100, weight: 1.2f),
        Col("Rep.Col.Printer", ReportCell.Text, width: 160, weight: 1.8f),
        Col("Rep.Col.Edition", ReportCell.Text, 0, 2.6f),
        Col("Rep.Col.Ordered", ReportCell.Quantity, 90, 1f),
        Col("Rep.Col.Received", ReportCell.Quantity, 90, 1f),
        Col("Rep.Col.Remaining", ReportCell.Quantity, 90, 1f),
        Col("Rep.Col.Due", ReportCell.Date, width: 100, weight: 1.2f),
        Col("Rep.Col.Status", ReportCell.Text, width: 100, weight: 1.1f)
    };

    protected override (IReadOnlyList<object[]> Rows, string Summary) Build()
    {
        // Only incomplete orders are kept, sorted by due date with undated orders last by mapping
        // null to DateOnly.MaxValue. Ties are broken by Number using ordinal comparison. Example:
        // dues 1 March, none, 10 Feb sort as 10 Feb, 1 March, none.
        var rows = S.PrintOrders.Orders()
            .Where(o => !o.IsComplete)
            .OrderBy(o => o.DueDate ?? DateOnly.MaxValue)
            .ThenBy(o => o.Number, StringComparer.Ordinal)
            .ToList();
        // Status is chosen in order: late wins over everything. Otherwise "partial" applies when
        // anything has been received, and "waiting" when nothing has. A late order with partial
        // receipt therefore shows as late. The edition cell falls back to EditionId when
        // FindEdition returns null.
        return (rows.Select(o =>
        (object[])
        [
            o.Number,
            o.Date,
            PartyName(o.PrinterCode),
            S.Kernel.Catalog.FindEdition(o.EditionId) is { } e ? Names.Of(e) : o.EditionId,
            o.Quantity,
            o.Received,
            o.Remaining,
            o.DueDate,
            Texts.Get(o.IsLateOn(S.Today) ? "Rep.Status.Late"
                : o.Received > 0 ? "Rep.Status.Partial" : "Rep.Status.Waiting")
        ]).ToList(),
            Texts.Format("Rep.Sum.PrintOrders", rows.Count,
                Display.Isolate(Display.AsQuantity(rows.Sum(o => o.Remaining))),
                rows.Count(o => o.IsLateOn(S.Today))));
    }
}

/// <summary>ما باعه كل موزّع وما استحقه من عمولة.</summary>
public sealed class DistributorSalesViewModel : ReportViewModel
{
    public DistributorSalesViewModel(ErpSession s) : base(s, "DistributorSales") { Start(); }

    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() => new[]
    {
        Col("Card.Code", ReportCell.Code, width: 110, weight: 1.2f),
        Col("Rep.Col.Distributor", ReportCell.Text, 0, 2.8f),
        Col("Rep.Col.Statements", ReportCell.Count, 90, 1f),
        Col("Col.Quantity", ReportCell.Quantity, 95, 1f),
        Col("Rep.Col.Net", ReportCell.Money, 130, 1.4f),
        Col("Rep.Col.Tax", ReportCell.Money, 115, 1.2f),
        Col("Rep.Col.Commission", ReportCell.Money, 120, 1.3f),
        Col("Rep.Col.LastStatement", ReportCell.Date, width: 105, weight: 1.2f)
    };

    protected override (IReadOnlyList<object[]> Rows, string Summary) Build()
    {
        // The commission account code is resolved once through the mapping and captured by the
        // local Commission function.
        var commissionAccount = S.Kernel.Mapping.Resolve("Expense.DistributorCommission");
        // Commission sums debit minus credit over the entry's lines posted to that account,
        // matching codes case-insensitively. Example: a 50 debit gives 50, and a later 50 credit
        // on the same entry nets it to 0.
        decimal Commission(long entry) =>
            S.Queries.Lines(entry)
                .Where(l => string.Equals(l.AccountCode, commissionAccount, StringComparison.OrdinalIgnoreCase))
                .Sum(l => l.Debit - l.Credit);

        // Commission is passed as a delegate, so StockReports.DistributorSales asks for the amount
        // per entry number. The summary totals Net and Commission across all distributors.
        var rows = StockReports.DistributorSales(S.Kernel.Documents, Commission, From, To);
        return (rows.Select(r => (object[])
        [
            r.DistributorCode,
            PartyName(r.DistributorCode),
            r.Statements,
            r.Quantity,
            r.Net,
            r.Tax,
            r.Commission,
            r.LastDate
        ]).ToList(),
            Texts.Format("Rep.Sum.DistributorSales", rows.Count,
                Money(rows.Sum(r => r.Net)), Money(rows.Sum(r => r.Commission))));
    }
}
