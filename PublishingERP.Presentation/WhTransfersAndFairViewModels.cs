/*
 * Backs the warehouse screens for inter-location transfers and publishing fairs. The transfers
 * report keeps only the movements that touch the chosen warehouse. ScanLinesViewModel turns each
 * scanned code into an editable ScanQuantityLine and checks every line in Quantities() before
 * anything is sent. WhFairViewModel sends those lines as TransferLines to OpenFair, closes the
 * selected open fair through CloseFair, and rebuilds its fair rows after each command.
 * WhFairMatchViewModel shows the per-item figures from FairMatch for one chosen fair.
 */
using System.Collections.ObjectModel;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>تقرير التحويلات بين المواقع خلال فترة زمنية، مقصوراً على مخزن واحد إن حُدّد.</summary>
public sealed class WhTransfersViewModel : ReportViewModel
{
    /// <summary>
    /// When this is null, Build keeps every transfer in the period.
    /// </summary>
    private readonly string? _warehouse;

    public WhTransfersViewModel(ErpSession s, string? warehouse = null) : base(s, "WhTransfers")
    {
        _warehouse = warehouse;
        Start();
    }

    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Col.Date", ReportCell.Date, 100, 1.2f),
        Col("Col.Document", ReportCell.Code, 150, 1.8f),
        Col("Col.Item", ReportCell.Text, 0, 3f),
        Col("Rep.Col.FromLocation", ReportCell.Text, 200, 2f),
        Col("Rep.Col.ToLocation", ReportCell.Text, 200, 2f),
        Col("Col.Quantity", ReportCell.Quantity, 110, 1.1f),
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        // A transfer is kept when either its source or its destination matches the warehouse, so
        // movements out of it and into it both appear. For example, with warehouse "WH-A", a
        // transfer from "wh-a" to "WH-B" is kept.
        var rows = StockReports.Transfers(S.Kernel.Inventory, S.Kernel.Documents, From, To)
            .Where(r => _warehouse is null || At(r.FromLocationId) || At(r.ToLocationId)).ToList();
        // The row cells follow the column order of BuildColumns. The count and the total quantity
        // cover only the filtered rows.
        return (rows.Select(r => new object?[]
        {
            r.Date, r.Number, ItemName(r.ItemId), LocationName(r.FromLocationId), LocationName(r.ToLocationId), r.Quantity,
        }).ToList(),
            Texts.Format("Rep.Sum.Transfers", rows.Count, Display.Isolate(Display.AsQuantity(rows.Sum(r => r.Quantity)))));
    }

    /// <summary>
    /// The match ignores case. A null location never equals a non-null warehouse, and Build does
    /// not call this when the filter is null.
    /// </summary>
    private bool At(string? location) => string.Equals(location, _warehouse, StringComparison.OrdinalIgnoreCase);
}

// ============================================================================================
// معارض النشر
// ============================================================================================

/// <summary>سطر بكمية واحدة، قابل للتعديل (فتح المعرض وإرجاع بقية النسخ).</summary>
public sealed class ScanQuantityLine : ObservableObject
{
    /// <summary>
    /// Holds the raw text the worker typed. Quantity parses it on demand, so an invalid entry stays
    /// visible instead of being rejected.
    /// </summary>
    private string _qty;

    internal ScanQuantityLine(StockItem item, decimal available, decimal quantity)
    {
        ItemId = item.Id;
        Name = Names.Of(item);
        Available = available;
        _qty = Display.AsQuantity(quantity);
        // The line does not remove itself. It raises Removed, and DoAdd subscribes to that event
        // to take the line out of Lines.
        Remove = new RelayCommand(() => Removed?.Invoke(this));
    }

    public string ItemId { get; }
    public string Code => Display.Isolate(ItemId);
    public string Name { get; }

    /// <summary>
    /// This is a snapshot taken when the line is created; in DoAdd that is the stock at the
    /// location at the first scan. Later scans of the same item do not refresh it.
    /// </summary>
    internal decimal Available { get; }
    public string AvailableText => Display.AsQuantity(Available);

    public string QuantityText
    {
        get => _qty;
        set => Set(ref _qty, value ?? "");
    }

    public RelayCommand Remove { get; }
    internal event Action<ScanQuantityLine>? Removed;

    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Number, so "." is the decimal point and
    /// thousands separators are accepted. Text that cannot be parsed gives null rather than
    /// throwing.
    /// </summary>
    internal decimal? Quantity => decimal.TryParse(Display.Western(_qty).Trim(),
        System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var q) ? q : null;
}

/// <summary>
/// شاشة بعناصر وكمياتها ظاهرة — أساس شاشتي المعرض وطلب الإعدام.
/// بند يُضاف بالمسح، وتُعدّل الكمية الظاهرة على مرأى من العامل.
/// </summary>
public abstract class ScanLinesViewModel : WarehousePageViewModel
{
    private string _add = "";

    public ObservableCollection<ScanQuantityLine> Lines { get; } = [];

    protected ScanLinesViewModel(ErpSession s, string? warehouse) : base(s, warehouse)
    {
        AddScanned = new RelayCommand(() => Attempt(DoAdd));
    }

    public string AddText
    {
        get => _add;
        set => Set(ref _add, value ?? "");
    }

    public RelayCommand AddScanned { get; }

    private void DoAdd()
    {
        // The box is cleared before the lookup, so it is empty for the next scan even when the
        // item is not found.
        var text = AddText.Trim();
        AddText = "";
        if (text.Length == 0) return;

        // A location is required even to add a line, because the line records the stock available
        // there.
        var at = LocationId ?? throw new DomainException(Texts.Get("Pub.WarehouseRequired"));
        // Lookup order: an exact match first, then the first active item the search matches,
        // otherwise an error naming the scanned text.
        var item = WarehouseSearch.Exact(S.Kernel.Inventory, text)
            ?? S.Kernel.Inventory.Items.FirstOrDefault(i => i.IsActive && WarehouseSearch.Matches(i, text))
            ?? throw new DomainException(Texts.Format("WhLabels.NotFound", Display.Isolate(text)));

        // Scanning the same item id again (any case) adds one to that line instead of adding a
        // second line. Text "3" becomes "4"; unparsable text counts as 0 and becomes "1".
        var existing = Lines.FirstOrDefault(l => string.Equals(l.ItemId, item.Id, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            existing.QuantityText = Display.AsQuantity((existing.Quantity ?? 0) + decimal.One);
            return;
        }

        var line = new ScanQuantityLine(item, S.Kernel.Inventory.QuantityAt(item.Id, at), decimal.One);
        line.Removed += l => Lines.Remove(l);
        Lines.Add(line);
    }

    /// <summary>كل البنود بعد التحقق من كميتها — لا تُرسل أي منها إن أخطأ سطر واحد.</summary>
    protected IReadOnlyList<(string ItemId, decimal Quantity)> Quantities()
    {
        if (Lines.Count == 0) throw new DomainException(Texts.Get("WhLabels.Empty"));
        // Every line must parse to a value above zero. The first bad line throws with its item
        // name, and since ToList runs before returning, no partial list escapes. For example,
        // lines "2" and "abc" throw on the second line.
        return Lines.Select(l => l.Quantity is { } q and > 0
            ? (l.ItemId, q)
            : throw new DomainException(Texts.Format("WhRcv.CountInvalid", l.Name))).ToList();
    }

    protected override void Reload() => Lines.Clear();
}

/// <summary>سطر معرض في جدول المعارض.</summary>
public sealed record FairView(string FairId, string Number, string Name, string Start, string End, string State, string Balance,
    bool IsOpen);

/// <summary>
/// شاشة معارض النشر — يفتح المستخدم المعرض بعناصره وكمياتها من مخزنه،
/// ويقفله بإرجاع بقيته إلى المخزن المختار.
/// </summary>
public sealed class WhFairViewModel : ScanLinesViewModel
{
    /// <summary>
    /// Starts as the page's LocationId, assigned in the constructor, so closing returns stock to
    /// the same warehouse unless the user changes it.
    /// </summary>
    private string? _returnTo;
    private FairView? _selected;
    private string _name = "";
    private string _start = "";
    private string _end = "";

    public IReadOnlyList<FairView> Fairs { get; private set; } = [];

    public WhFairViewModel(ErpSession s, string? warehouse = null) : base(s, warehouse)
    {
        // The start date defaults to the session's current day.
        _start = Display.Date(s.Today);
        _returnTo = LocationId;
        Open = new RelayCommand(() => Attempt(DoOpen));
        Close = new RelayCommand(() => Attempt(DoClose));
        Attempt(LoadFairs);
    }

    public RelayCommand Open { get; }
    public RelayCommand Close { get; }

    public string Hint => Texts.Get("WhFair.Hint");

    public string FairName { get => _name; set => Set(ref _name, value ?? ""); }
    public string StartText { get => _start; set => Set(ref _start, value ?? ""); }
    public string EndText { get => _end; set => Set(ref _end, value ?? ""); }

    public string? ReturnToId { get => _returnTo; set => Set(ref _returnTo, value); }

    public FairView? Selected { get => _selected; set => Set(ref _selected, value); }

    private void LoadFairs()
    {
        // For each fair, the state comes from IsOpen and the balance is the sum of the FairMatch
        // balances. The name column uses the location name when the fair has one, otherwise its
        // Notes.
        Fairs = S.Warehouse.Fairs().Select(f =>
        {
            var open = S.Warehouse.IsOpen(f);
            var balance = S.Warehouse.FairMatch(f).Sum(l => l.Balance);
            return new FairView(
                f.Id, f.Number ?? "",
                f.LocationId is { } l ? Names.Location(S, l) : f.Notes ?? "",
                Display.Date(f.Date), f.ValidUntil is { } end ? Display.Date(end) : "",
                Texts.Get(open ? "WhFair.State.Open" : "WhFair.State.Closed"),
                Display.AsQuantity(balance), open);
        }).ToList();
        // Fairs has a plain private setter, so the change must be raised by hand.
        Raise(nameof(Fairs));
    }

    private void DoOpen()
    {
        var store = LocationId ?? throw new DomainException(Texts.Get("Pub.WarehouseRequired"));
        // StartText must parse as a date and EndText may be blank. The fair stock comes from the
        // page's own warehouse.
        var lines = Quantities().Select(q => new TransferLine(q.ItemId, q.Quantity)).ToList();
        var fair = SessionCommands.Do(S, S.Warehouse.OpenFair, FairName, VoucherText.Date(StartText),
            VoucherText.OptionalDate(EndText), store, lines);
        // These inputs are cleared only after the command returns. If it throws, the user's
        // entries stay for correction.
        FairName = "";
        EndText = "";
        Lines.Clear();
        LoadFairs();
        // Fairs was rebuilt with new rows, so the new fair is selected again by id.
        Selected = Fairs.FirstOrDefault(f => f.FairId == fair.Id);
        Info = Texts.Format("WhFair.Opened", Display.Isolate(fair.Number), Names.Location(S, fair.LocationId ?? ""));
    }

    private void DoClose()
    {
        // The user must pick a row that is still open, and there must be a warehouse to receive
        // the remaining copies.
        if (_selected is not { IsOpen: true } row) throw new DomainException(Texts.Get("WhFair.ChooseOpen"));
        var receiver = _returnTo ?? throw new DomainException(Texts.Get("Pub.WarehouseRequired"));
        // The closing is dated on the session's current day. The message sums the quantities on
        // the returned lines.
        var result = SessionCommands.Do(S, S.Warehouse.CloseFair, row.FairId, receiver, S.Today);
        LoadFairs();
        // The same fair is selected again after the reload, now showing its closed state.
        Selected = Fairs.FirstOrDefault(f => f.FairId == row.FairId);
        Info = Texts.Format("WhFair.Closed", Display.Isolate(row.Number), Display.Isolate(result.Number),
            Display.Isolate(Display.AsQuantity(result.Lines.Sum(l => l.Quantity))), Names.Location(S, receiver));
    }
}

/// <summary>مطابقة المعرض: المورَّد والمباع والمرتجع والرصيد لكل صنف.</summary>
public sealed class WhFairMatchViewModel : ReportViewModel
{
    public WhFairMatchViewModel(ErpSession s) : base(s, "WhFairMatch")
    {
        // Starts on the first fair, or no choice when there are none.
        Start(choice: S.Warehouse.Fairs().FirstOrDefault()?.Id);
    }

    public override string ChoiceLabel => Texts.Get("WhFair.Fair");

    public override IReadOnlyList<Choice<string>> Choices =>
        S.Warehouse.Fairs().Select(f => new Choice<string>(f.Id, $"{Display.Isolate(f.Number)} — {(f.LocationId is { } l ? Names.Location(S, l) : "")}")).ToList();

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Col.Code", ReportCell.Code, 130, 1.4f),
        Col("Col.Item", ReportCell.Text, 240, 2.6f),
        Col("WhFair.Col.Supplied", ReportCell.Quantity, 90, 0.9f),
        Col("WhFair.Col.Sold", ReportCell.Quantity, 90, 0.9f),
        Col("WhFair.Col.Returned", ReportCell.Quantity, 90, 0.9f),
        Col("WhFair.Col.Other", ReportCell.Quantity, 90, 0.9f),
        Col("WhFair.Col.Balance", ReportCell.Quantity, 90, 0.9f),
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        // With no choice, or an id that is not found, the report shows no rows and the "none"
        // summary.
        var fair = ChoiceValue is { } id ? S.Kernel.Documents.Find(id) : null;
        if (fair is null) return ([], Texts.Get("WhFair.None"));

        var lines = S.Warehouse.FairMatch(fair);
        return (lines.Select(l => new object?[]
        {
            l.ItemId, S.Kernel.Inventory.FindItem(l.ItemId) is { } i ? Names.Of(i) : l.ItemId,
            l.Supplied, l.Sold, l.Returned, l.Other, l.Balance,
        }).ToList(),
            Texts.Format("WhFair.Match.Summary", Display.Isolate(Display.AsQuantity(lines.Sum(l => l.Supplied))),
                Display.Isolate(Display.AsQuantity(lines.Sum(l => l.Sold))),
                Display.Isolate(Display.AsQuantity(lines.Sum(l => l.Balance)))));
    }
}
