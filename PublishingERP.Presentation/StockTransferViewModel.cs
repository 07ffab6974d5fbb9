/*
 * Drives the stock transfer form, which moves items from a source warehouse to a destination. The
 * form is an editable list of item/quantity lines. Each TransferLineView calls back into its owner
 * to recompute the quantity total and to read the quantity on hand at the current source. Post
 * validates the non-empty lines into a StockTransfer. It sends that transfer either straight to
 * the transfer service or, when TwoStep is set, to the warehouse dispatch service. The form is
 * then reset to a single blank line.
 */
using System.Collections.ObjectModel;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

public sealed class TransferLineView : ObservableObject
{
    private readonly StockTransferViewModel _owner;
    private string? _item;
    private string _quantity = "";

    internal TransferLineView(StockTransferViewModel owner)
    {
        _owner = owner;
        Remove = new RelayCommand(() => owner.RemoveLine(this));
    }

    public RelayCommand Remove { get; }
    /// <summary>
    /// Line numbers are derived from the position in the owner's list, so they shift after a
    /// removal and must be re-announced through Renumber.
    /// </summary>
    public int LineNo => _owner.Lines.IndexOf(this) + 1;
    internal void Renumber() => Raise(nameof(LineNo));
    public IReadOnlyList<Choice<string>> Items => _owner.Items;
    public string? ItemId { get => _item; set { if (Set(ref _item, value)) { Raise(nameof(AvailableText)); _owner.Recalculate(); } } }
    public string QuantityText { get => _quantity; set { if (Set(ref _quantity, value ?? "")) { _owner.Recalculate(); } } }

    public string AvailableText => _item is null ? "" : _owner.AvailableText(_item);
    internal void RaiseAvailable() => Raise(nameof(AvailableText));
    /// <summary>
    /// A line with no item and a blank quantity counts as empty. Empty lines are left out of the
    /// total and out of posting, while half-filled lines are not.
    /// </summary>
    internal bool IsEmpty => _item is null && _quantity.Trim().Length == 0;
}

public sealed class StockTransferViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private readonly string? _fixedFrom;
    private string? _from;
    private string? _to;
    private bool _twoStep;
    private string _date = "";
    private string _description = "";
    private string _total = "0";

    public ObservableCollection<TransferLineView> Lines { get; } = [];

    // ⚠ `fromWarehouse` set = the تحويل المستودع command: the source is that physical
    // warehouse only — never a transit company or a consignment location.
    public StockTransferViewModel(ErpSession session, string? fromWarehouse = null)
    {
        _s = session;
        _fixedFrom = fromWarehouse;
        // Only own, non-transit locations can be chosen as warehouses; with a fixed source, that
        // warehouse is dropped from the destinations, case-insensitively.
        Warehouses = [.. session.Kernel.Inventory.Locations
            .Where(l => l.Kind == LocationKind.Own && !PublishingLists.IsTransit(l))
            .OrderBy(l => l.Id, StringComparer.Ordinal)
            .Select(l => new Choice<string>(l.Id, $"{l.Id} — {Names.Of(l)}"))];
        Destinations = fromWarehouse is null
            ? Warehouses
            : [.. Warehouses.Where(w => !string.Equals(w.Value, fromWarehouse, StringComparison.OrdinalIgnoreCase))];
        // Only active items are offered for new lines.
        Items = [.. session.Kernel.Inventory.Items
            .Where(i => i.IsActive)
            .OrderBy(i => i.Id, StringComparer.Ordinal)
            .Select(i => new Choice<string>(i.Id, $"{i.Id} — {Names.Of(i)}"))];

        AddLine = new RelayCommand(() => Add());
        Save = new RelayCommand(() => Attempt(Post));
        New = new RelayCommand(() => { Error = null; Info = null; Clear(); });
        Clear();
    }

    public IReadOnlyList<Choice<string>> Warehouses { get; }
    public IReadOnlyList<Choice<string>> Destinations { get; }
    public IReadOnlyList<Choice<string>> Items { get; }
    public bool IsFromFixed => _fixedFrom is not null;
    /// <summary>
    /// Falls back to the raw fixed code when it isn't in the warehouse list; this lookup is
    /// case-sensitive, unlike the destination filter.
    /// </summary>
    public string FromFixedText => _fixedFrom is null ? "" : Warehouses.FirstOrDefault(w => w.Value == _fixedFrom)?.Display
        ?? Display.Isolate(_fixedFrom);
    public RelayCommand AddLine { get; }
    public RelayCommand Save { get; }
    public RelayCommand New { get; }
    public string Hint => Texts.Get("Transfer.Hint");

    /// <summary>⚠ opt-in per operation: traditional transfer, or dispatch-to-transit. Never a global mode.</summary>
    public bool TwoStep { get => _twoStep; set => Set(ref _twoStep, value); }
    public string DateText { get => _date; set => Set(ref _date, value ?? ""); }
    public string Description { get => _description; set => Set(ref _description, value ?? ""); }
    public string TotalQuantity { get => _total; private set => Set(ref _total, value); }
    public string? FromCode
    {
        get => _from;
        // Every line's available quantity depends on the source, so changing it refreshes all of
        // them.
        set { if (Set(ref _from, value)) { foreach (var l in Lines) { l.RaiseAvailable(); } } }
    }
    public string? ToCode { get => _to; set => Set(ref _to, value); }

    internal string AvailableText(string itemId) => _from is null ? "" :
        Texts.Format("Transfer.Available", Display.Isolate(Display.AsQuantity(_s.Kernel.Inventory.QuantityAt(itemId, _from))));

    public TransferLineView Add()
    {
        var line = new TransferLineView(this);
        Lines.Add(line);
        line.Renumber();
        return line;
    }
    internal void RemoveLine(TransferLineView line)
    {
        // The form always keeps at least one line; removing the last one is ignored.
        if (Lines.Count <= 1) { return; }
        Lines.Remove(line);
        foreach (var l in Lines) { l.Renumber(); }
        Recalculate();
    }
    internal void Recalculate()
    {
        // Lines whose quantity doesn't parse are skipped rather than rejected. For example, "5",
        // "abc" and "2.5" total 7.5.
        var total = Lines.Where(l => !l.IsEmpty && VoucherText.TryAmount(l.QuantityText, out _))
            .Sum(l => { VoucherText.TryAmount(l.QuantityText, out var q); return q; });
        TotalQuantity = total == 0 ? "0" : Display.AsQuantity(total);
    }
    private void Clear()
    {
        DateText = Display.Date(_s.Today);
        Description = "";
        // A fixed source takes the list's spelling of the code when one matches
        // case-insensitively, otherwise the code as given.
        FromCode = _fixedFrom is null ? VoucherText.DefaultWarehouse(Warehouses)?.Value
                                      : Warehouses.FirstOrDefault(w => string.Equals(w.Value, _fixedFrom, StringComparison.OrdinalIgnoreCase))?.Value ?? _fixedFrom;
        // The destination defaults to the first choice that differs from the source. With no such
        // choice it falls back to the source itself.
        ToCode = Destinations.FirstOrDefault(w => w.Value != FromCode)?.Value ?? FromCode;
        Lines.Clear();
        Add();
        Recalculate();
    }

    private void Post()
    {
        var lines = new List<TransferLine>();
        foreach (var l in Lines.Where(x => !x.IsEmpty))
        {
            // A line with a quantity but no item is reported by its displayed line number.
            if (l.ItemId is not { } item)
            {
                throw new DomainException(Texts.Format("Transfer.LineItemMissing", l.LineNo));
            }
            if (!VoucherText.TryAmount(l.QuantityText, out var quantity) || quantity <= 0)
            {
                throw new DomainException(Texts.Format("Transfer.LineQuantityInvalid", l.LineNo));
            }
            lines.Add(new TransferLine(item, quantity));
        }
        // A missing source or destination is passed as an empty code.
        var transfer = new StockTransfer(VoucherText.Date(DateText), FromCode ?? "", ToCode ?? "", lines, Description);
        // Two-step is an opt-in per operation: dispatch now, receive at the
        // arriving end. Single-step is the traditional direct, permanent posting.
        var bill = TwoStep
            ? SessionCommands.Do(_s, _s.Warehouse.DispatchTransfer, transfer)
            : SessionCommands.Do(_s, _s.Transfers.Transfer, transfer);
        // The total is taken before Clear empties the lines; TwoStep is not reset by Clear, so the
        // message still matches the posting just made.
        var total = lines.Sum(l => l.Quantity);
        Clear();
        Info = Texts.Format(TwoStep ? "Transfer.Dispatched" : "Transfer.Posted", bill.Number, Display.AsQuantity(total));
    }
}
