/*
 * Warehouse screens for printing book labels and for receiving stock against orders that are still
 * open. The labels page keeps a list of picked books with typed counts and recomputes a
 * copies-and-sheets summary after every change; printing passes only the lines with a positive
 * count to PrintBuilder.Labels. The pending page lists open receipts and passes the chosen order
 * id to a callback that the host sets. The count page builds one CountLineView per book still owed
 * on an order, and each edit to a line calls back into its owner's Recalculate. Confirming posts
 * the sound and damaged figures through S.Warehouse.CountReceipt. ReceiptText supplies the wording
 * these pages share for order kind, party, posting state and shortfall.
 */
using System.Collections.ObjectModel;
using System.Globalization;

using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

// --- shelf labels ------------------------------------------------------------

/// <summary>The print-shelf card: books and the 24-per-sheet labels a warehouse shelf takes.</summary>
public sealed class WhLabelsViewModel : WarehousePageViewModel
{
    public WhLabelsViewModel(ErpSession session, string? warehouse = null) :
        base(session, warehouse)
    {
        Kinds =
        [
            new(LabelKind.Shelf, Texts.Get("WhLabels.Shelf")),
            new(LabelKind.Carton, Texts.Get("WhLabels.Carton")),
        ];
        AddScanned = new(() => Attempt(Add));
        // The builder lambda runs only when printing happens, so it uses the lines and kind
        // current at that moment; lines with a zero or negative count are left off.
        Print = new(() => this.PrintDocument(S, () => PrintBuilder.Labels(
            S, Kind, LocationId, Lines.Where(l => l.Count > 0).Select(l => (l.ItemId, l.Count)).ToList())));
        // Run once at construction so the summary reads zero copies and zero sheets instead of
        // staying empty.
        Recalculate();
    }

    public ObservableCollection<LabelLine> Lines { get; } = [];

    public IReadOnlyList<Choice<LabelKind>> Kinds { get; }

    private LabelKind _kind;

    public LabelKind Kind
    {
        get => _kind;
        set => Set(ref _kind, value);
    }

    public string Hint => Texts.Get("WhLabels.Hint");

    /// <summary>The label sheet in use.</summary>
    public string Sheet => Texts.Get("WhLabels.Sheet");

    private string _add = "";

    public string AddText
    {
        get => _add;
        set => Set(ref _add, value ?? "");
    }

    public RelayCommand AddScanned { get; }
    public RelayCommand Print { get; }

    private string _summary = "";

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    protected override void Reload()
    {
        // Switching company re-binds the session; the picked books are looked up
        // again in the current inventory.
        var kept = Lines.Select(l => (l.ItemId, l.CountText)).ToList();
        Lines.Clear();
        foreach (var (id, count) in kept)
            if (S.Kernel.Inventory.FindItem(id) is { } item)
                Append(item, count);
        Recalculate();
    }

    public void Add()
    {
        // An exact match is tried first, then the first active item the search matches. The
        // trimmed-length check stops blank text from matching every item, so blank input falls
        // through to the not-found error unless Exact finds something.
        var item = WarehouseSearch.Exact(S.Kernel.Inventory, AddText) ??
            S.Kernel.Inventory.Items.FirstOrDefault(i =>
                i.IsActive && WarehouseSearch.Matches(i, AddText) && AddText.Trim().Length > 0) ??
            throw new DomainException(Texts.Format("WhLabels.NotFound", Display.Isolate(AddText.Trim())));
        // Scanning a book that is already listed adds one to its count instead of adding a
        // duplicate line, so a count of 3 becomes "4", written in the invariant culture.
        var already = Lines.FirstOrDefault(l => l.ItemId == item.Id);
        if (already is not null)
            already.CountText = (already.Count + 1).ToString(CultureInfo.InvariantCulture);
        else
            Append(item, "1");
        AddText = "";
        Recalculate();
    }

    private void Append(StockItem item, string count) =>
        Lines.Add(new(this, item, LocationId is { } id ? S.Kernel.Inventory.BinOf(item.Id, id) : null) { CountText = count });

    internal void RemoveLine(LabelLine line)
    {
        Lines.Remove(line);
        Recalculate();
    }

    internal void Recalculate()
    {
        // Negative counts add nothing, and the sheet count is rounded up: if LabelsPerSheet is 24,
        // then 25 labels give (25+23)/24 = 2 sheets and 0 labels give 0 sheets.
        var quantity = Lines.Sum(l => Math.Max(0, l.Count));
        Summary = Texts.Format("WhLabels.Summary", quantity, (quantity + PrintBuilder.LabelsPerSheet - 1) / PrintBuilder.LabelsPerSheet);
    }
}

// --- the receive count -------------------------------------------------------

/// <summary>The word beside a number — the worker reads these on a red screen.</summary>
public static class ReceiptText
{
    /// <summary>The name of the order's document type.</summary>
    public static string OrderKind(Document order) => DataText.Of(order.Type.Name);

    /// <summary>The publisher or customer; empty when the document has no partner.</summary>
    public static string Party(ErpSession s, Document d) =>
        d.PartnerId is null ? "" : VoucherText.PartyName(s, d.PartnerId);

    /// <summary>
    /// What became of a count: the bill it produced, or that it is still awaiting posting.
    /// </summary>
    public static string State(ErpSession s, Document count) =>
        s.Warehouse.PostingOf(count) is { } bill
            ? Texts.Format("WhRcv.State.Posted", Display.Isolate(bill.Number))
            : Texts.Get("WhRcv.State.Awaiting");

    /// <summary>What is still short — or, plainly, that what came has over-run the order.</summary>
    public static string Short(decimal shortBy) => shortBy switch
    {
        > 0 => Texts.Format("WhRcv.Short", Display.Isolate(Display.AsQuantity(shortBy))),
        < 0 => Texts.Format("WhRcv.Over", Display.Isolate(Display.AsQuantity(-shortBy))),
        _ => "✓",
    };
}

/// <summary>
/// One consignment note or return waiting at a warehouse — and a count of it can be opened.
/// </summary>
public sealed record PendingReceiptView(
    string OrderId, string Number, string Kind, string Party,
    string Date, string Due, string Items, string Copies);

/// <summary>
/// Everything a warehouse is still waiting to receive: every open consignment note and
/// return, with how many books and copies each still brings.
/// </summary>
public sealed class WhPendingReceiptsViewModel : PageViewModel
{
    private readonly ErpSession _s;

    public WhPendingReceiptsViewModel(ErpSession s)
    {
        _s = s;
        // Without a selection this only sets Error. With one, it calls OpenCount, and nothing
        // happens if the host has not set OpenCount.
        CountSelected = new(() =>
        {
            if (Selected is null) { Error = Texts.Get("Print.ChooseRow"); return; }
            OpenCount?.Invoke(Selected.OrderId);
        });
        Refresh = new(() => Attempt(Load));
        // Loading runs inside Attempt, so a failure shows as the page's error instead of breaking
        // construction.
        Attempt(Load);
    }

    /// <summary>Set by the host window; opens the count of the chosen order.</summary>
    public Action<string>? OpenCount { get; set; }

    public RelayCommand CountSelected { get; }
    public RelayCommand Refresh { get; }

    public string Hint => Texts.Get("WhRcv.Pending.Hint");

    private PendingReceiptView? _selected;

    public PendingReceiptView? Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    public IReadOnlyList<PendingReceiptView> Rows { get; private set; } = [];
    public string Summary { get; private set; } = "";

    private void Load()
    {
        var orders = _s.Warehouse.PendingReceipts();
        // A missing number or due date becomes an empty string. Items is the number of order lines
        // still open, and Copies is the total copy count.
        Rows = orders.Select(r => new PendingReceiptView(
            r.Order.Id, r.Order.Number ?? "", ReceiptText.OrderKind(r.Order),
            ReceiptText.Party(_s, r.Order), Display.Date(r.Order.Date),
            r.Order.ValidUntil is { } due ? Display.Date(due) : "",
            r.Lines.Count.ToString(CultureInfo.InvariantCulture),
            Display.AsQuantity(r.Copies))).ToList();
        Summary = Texts.Format("WhRcv.Pending.Summary", Rows.Count);
        // Rows and Summary have plain setters, so the change notification has to be raised by hand
        // here.
        Raise(nameof(Rows));
        Raise(nameof(Summary));
        // Reloading must not lose the selection.
        if (_selected is { } kept)
            Selected = Rows.FirstOrDefault(r => r.OrderId == kept.OrderId);
    }
}

/// <summary>One book a receive can still bring in, with its damaged copies kept apart.</summary>
public sealed class CountLineView : ObservableObject
{
    private readonly WhReceiveCountViewModel _owner;
    /// <summary>
    /// Both figures start as the text "0", so an untouched line counts as nothing received.
    /// </summary>
    private string _sound = "0";
    private string _damaged = "0";

    /// <summary>
    /// When the book is not in the catalogue, the raw id serves as both the id and the displayed
    /// name, and the ISBN is blank.
    /// </summary>
    internal CountLineView(WhReceiveCountViewModel owner, StockItem? item, string itemId, decimal expected)
    {
        _owner = owner;
        ItemId = item?.Id ?? itemId;
        Name = item is null ? itemId : Names.Of(item);
        Isbn = item?.Isbn ?? "";
        Expected = expected;
    }

    public string ItemId { get; }
    public string Code => Display.Isolate(ItemId);
    public string Name { get; }
    public string Isbn { get; }
    internal decimal Expected { get; }
    public string ExpectedText => Display.AsQuantity(Expected);

    public string SoundText
    {
        get => _sound;
        // Set returns true only for a real change; that change refreshes this line's status and
        // the owner's totals.
        set { if (Set(ref _sound, value ?? "")) Changed(); }
    }

    public string DamagedText
    {
        get => _damaged;
        set { if (Set(ref _damaged, value ?? "")) Changed(); }
    }

    private void Changed()
    {
        Raise(nameof(StatusText));
        _owner.Recalculate();
    }

    /// <summary>
    /// Text that cannot be read counts as 0, so totals stay computable while the user is typing.
    /// The invariant culture makes "2.5" read as 2.5, while "abc" gives 0.
    /// </summary>
    private static decimal Parse(string text) =>
        decimal.TryParse(Display.Western(text).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;

    internal decimal Sound => Parse(_sound);
    internal decimal Damaged => Parse(_damaged);

    /// <summary>Both figures are numbers and neither is negative.</summary>
    internal bool IsValid =>
        decimal.TryParse(Display.Western(_sound).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var s) && s >= 0 &&
        decimal.TryParse(Display.Western(_damaged).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) && d >= 0;

    /// <summary>
    /// With 10 expected, 7 sound and 1 damaged, 2 are short. With 12 sound the difference is −2,
    /// which is reported as 2 over, and an exact match shows a tick.
    /// </summary>
    public string StatusText => ReceiptText.Short(Expected - Sound - Damaged);
}

public sealed class WhReceiveCountViewModel : WarehousePageViewModel
{
    public WhReceiveCountViewModel(ErpSession s, string? warehouse = null, string? orderId = null) : base(s, warehouse)
    {
        // The order list is built once here and is not refreshed while the page stays open.
        Orders = s.Warehouse.PendingReceipts().Select(r =>
            new Choice<string>(r.Order.Id, $"{Display.Isolate(r.Order.Number)} — {ReceiptText.Party(s, r.Order)}")).ToList();
        Scan = new(() => Attempt(DoScan));
        Confirm = new(() => Attempt(DoConfirm));
        PrintLast = new(() =>
        {
            if (LastCountId is null) { Error = Texts.Get("Print.NothingYet"); return; }
            this.PrintDocument(S, () => PrintBuilder.ReceiptCount(S, LastCountId));
        });
        _date = Display.Date(s.Today);
        // The initial order is written to the field directly so the OrderId setter does not
        // trigger a second reload; it is null when nothing is pending.
        _order = orderId ?? Orders.FirstOrDefault()?.Value;
        Attempt(Reload);
    }

    public IReadOnlyList<Choice<string>> Orders { get; }

    /// <summary>The count just saved — the one printed on request.</summary>
    public string? LastCountId { get; private set; }

    private string? _order;
    private string _scan = "";
    private string _note = "";
    private string _date = "";
    private string _summary = "";

    public string Hint => Texts.Get("WhRcv.Count.Hint");

    public string? OrderId
    {
        get => _order;
        // Switching orders rebuilds the lines, discarding any counts typed for the previous order.
        set { if (Set(ref _order, value)) Attempt(Reload); }
    }

    public string ScanText
    {
        get => _scan;
        set => Set(ref _scan, value ?? "");
    }

    public string Note
    {
        get => _note;
        set => Set(ref _note, value ?? "");
    }

    public string DateText
    {
        get => _date;
        set => Set(ref _date, value ?? "");
    }

    public ObservableCollection<CountLineView> Lines { get; } = [];
    public RelayCommand Scan { get; }
    public RelayCommand Confirm { get; }
    public RelayCommand PrintLast { get; }
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    protected override void Reload()
    {
        Lines.Clear();
        if (_order is not { } id || S.Kernel.Documents.Find(id) is not { } order)
        {
            Summary = Texts.Get("WhRcv.NoneWaiting");
            return;
        }
        // A line whose book is no longer in the catalogue still shows, under its id.
        foreach (var (itemId, remaining) in S.Warehouse.OrderRemaining(order))
            Lines.Add(new CountLineView(this, S.Kernel.Inventory.FindItem(itemId), itemId, remaining));
        Recalculate();
    }

    internal void Recalculate()
    {
        // Clearing Error on every edit removes an earlier validation message as soon as the user
        // changes a figure.
        Error = null;
        Summary = Texts.Format("WhRcv.Count.Summary",
            Display.Isolate(Display.AsQuantity(Lines.Sum(l => l.Sound))),
            Display.Isolate(Display.AsQuantity(Lines.Sum(l => l.Damaged))),
            Display.Isolate(Display.AsQuantity(Lines.Sum(l => l.Expected))));
    }

    private void DoScan()
    {
        var text = ScanText.Trim();
        // The box is emptied before the lookup, so even a failed scan leaves it ready for the next
        // one; blank scans do nothing.
        ScanText = "";
        if (text.Length == 0) return;
        var item = WarehouseSearch.Exact(S.Kernel.Inventory, text);
        // Only an exact lookup is used, and the line is matched by id ignoring case; a book that
        // is not on this order raises an error.
        var line = item is null ? null : Lines.FirstOrDefault(l =>
            string.Equals(l.ItemId, item.Id, StringComparison.OrdinalIgnoreCase));
        if (line is null) throw new DomainException(Texts.Format("WhRcv.NotOnOrder", Display.Isolate(text)));
        // Each scan adds one sound copy, for example "3" becomes 4, and the setter then updates
        // the status and totals.
        line.SoundText = Display.AsQuantity(line.Sound + 1);
        Info = Texts.Format("WhPick.Scanned", line.Name, Display.Isolate(line.SoundText), Display.Isolate(line.ExpectedText));
    }

    private void DoConfirm()
    {
        if (OrderId is not { } order) throw new DomainException(Texts.Get("WhRcv.NoneWaiting"));
        if (LocationId is not { } warehouse) throw new DomainException(Texts.Get("Pub.WarehouseRequired"));
        // Every line is checked before anything is posted, and the error names the first invalid
        // line.
        if (Lines.FirstOrDefault(l => !l.IsValid) is { } bad)
            throw new DomainException(Texts.Format("WhRcv.CountInvalid", bad.Name));
        var counted = Lines.Select(l => new CountedLine(l.ItemId, l.Sound, l.Damaged)).ToList();
        // The note is trimmed and sent as null when it is blank; the date text is converted by
        // VoucherText.Date.
        var count = S.Do(S.Warehouse.CountReceipt, order, warehouse, VoucherText.Date(DateText), counted,
            Note.Trim().Length == 0 ? null : Note.Trim());
        // Kept so PrintLast can print this count later.
        LastCountId = count.Id;
        Note = "";
        Info = Texts.Format("WhRcv.Counted", Display.Isolate(count.Number));
        // The counted lines are cleared and the summary switches to a prompt for the next count.
        Lines.Clear();
        Summary = Texts.Get("WhRcv.CountedNext");
    }
}
