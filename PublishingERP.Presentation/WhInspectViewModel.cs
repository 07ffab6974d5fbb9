/*
 * Checks in a pending return line by line, splitting each returned quantity into sound and damaged
 * copies. WhInspectViewModel loads the chosen return into InspectLineView rows, and every edit on
 * a row calls back Recalculate to refresh the page totals. Confirm checks all rows, posts the
 * inspection through SessionCommands, then clears the screen.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One returned line, with what may be kept on the shelf and what was damaged.</summary>
public sealed class InspectLineView : ObservableObject
{
    readonly WhInspectViewModel _owner;
    /// <summary>
    /// Damaged starts at "0" and sound at the full returned quantity, so a line nobody touches
    /// already balances.
    /// </summary>
    string _sound; string _damaged = "0";

    internal InspectLineView(WhInspectViewModel owner, StockItem? item, string itemId,
        decimal returned, string? bin)
    {
        // An item missing from inventory still gets a row, keyed and named by the raw item id.
        _owner = owner; ItemId = item?.Id ?? itemId;
        Name = item is null ? itemId : Names.Of(item);
        Returned = returned; Bin = bin ?? "";
        _sound = Display.AsQuantity(returned);
    }

    public string ItemId { get; }
    public string Code => Display.Isolate(ItemId);
    public string Name { get; }
    public string Bin { get; }
    internal decimal Returned { get; }
    public string ReturnedText => Display.AsQuantity(Returned);

    public string SoundText { get => _sound; set { if (Set(ref _sound, value ?? "")) Changed(); } }
    public string DamagedText { get => _damaged; set { if (Set(ref _damaged, value ?? "")) Changed(); } }

    /// <summary>
    /// Each keystroke refreshes this row's status and also clears the page error and rebuilds the
    /// totals.
    /// </summary>
    void Changed() { Raise(nameof(StatusText)); _owner.Recalculate(); }

    /// <summary>Reads the digits as Western ones; only a non-negative number counts.</summary>
    static bool TryParse(string text, out decimal v) =>
        decimal.TryParse(Display.Western(text).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture,
            out v) && v >= 0;

    /// <summary>
    /// Text that will not parse, or parses negative, counts as zero in totals; IsValid still
    /// reports it so confirmation can refuse it.
    /// </summary>
    internal decimal Sound => TryParse(_sound, out var v) ? v : 0;
    internal decimal Damaged => TryParse(_damaged, out var v) ? v : 0;
    internal bool IsValid => TryParse(_sound, out _) && TryParse(_damaged, out _);

    /// <summary>
    /// A check mark means sound plus damaged equals the returned quantity; otherwise the gap goes
    /// to ReceiptText.Short, so returned 10 with sound 7 and damaged 1 passes 2.
    /// </summary>
    public string StatusText => Sound + Damaged == Returned ? "✓"
        : ReceiptText.Short(Returned - Sound - Damaged);
}

/// <summary>Check a return in and say what the shelf can still be sold.</summary>
public sealed class WhInspectViewModel : PageViewModel
{
    readonly ErpSession _s; string? _return; string _note = ""; string _date = ""; string _summary = "";
    public ObservableCollection<InspectLineView> Lines { get; } = new();

    public WhInspectViewModel(ErpSession s, string? warehouse = null, string? returnId = null)
    {
        _s = s;
        Returns = s.Warehouse.PendingReturns(warehouse)
            .Select(r => new Choice<string>(r.Source.Id,
                Display.Isolate(r.Source.Number) + " — " + ReceiptText.Party(s, r.Source))).ToList();
        Confirm = new RelayCommand(() => Attempt(DoConfirm));
        _date = Display.Date(s.Today);
        // An explicit return id wins; otherwise the first pending return is chosen, or null when
        // none wait, which Load shows as the none-waiting summary.
        _return = returnId ?? Returns.FirstOrDefault()?.Value;
        Attempt(Load);
    }

    public IReadOnlyList<Choice<string>> Returns { get; }
    public RelayCommand Confirm { get; }
    public string Hint => Texts.Get("WhRet.Inspect.Hint");

    /// <summary>
    /// Choosing another return reloads the lines and drops any counts typed for the previous one.
    /// </summary>
    public string? ReturnId { get => _return; set { if (Set(ref _return, value)) Attempt(Load); } }
    public string Note { get => _note; set => Set(ref _note, value ?? ""); }
    public string DateText { get => _date; set => Set(ref _date, value ?? ""); }
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    private void Load()
    {
        Lines.Clear();
        if (_return is null || _s.Kernel.Documents.Find(_return) is not { } doc)
        { Summary = Texts.Get("WhRet.NoneWaiting"); return; }
        // Each item's bin is looked up in the return's location; without a location the bin stays
        // empty.
        var location = _s.Warehouse.ReturnLocation(doc);
        foreach (var (itemId, qty) in _s.Warehouse.Returned(doc))
            Lines.Add(new InspectLineView(this, _s.Kernel.Inventory.FindItem(itemId), itemId, qty,
                location is null ? null : _s.Kernel.Inventory.BinOf(itemId, location)));
        Recalculate();
    }

    internal void Recalculate()
    {
        Error = null;
        Summary = Texts.Format("WhRet.Inspect.Summary",
            Display.Isolate(Display.AsQuantity(Lines.Sum(l => l.Sound))),
            Display.Isolate(Display.AsQuantity(Lines.Sum(l => l.Damaged))),
            Display.Isolate(Display.AsQuantity(Lines.Sum(l => l.Returned))));
    }

    private void DoConfirm()
    {
        if (_return is null) throw new DomainException(Texts.Get("WhRet.NoneWaiting"));
        // The first row with an unreadable or negative count stops confirmation and is named in
        // the error.
        if (Lines.FirstOrDefault(l => !l.IsValid) is { } bad)
            throw new DomainException(Texts.Format("WhRcv.CountInvalid", bad.Name));
        var lines = Lines.Select(l => new InspectedLine(l.ItemId, l.Sound, l.Damaged)).ToList();
        // Damaged copies are totalled before posting so the message afterwards can say how many
        // were set aside.
        var damaged = lines.Sum(l => l.Damaged);
        var doc = SessionCommands.Do(_s, _s.Warehouse.InspectReturn, _return, VoucherText.Date(DateText), lines,
            Note.Trim().Length == 0 ? null : Note.Trim());
        // Lines are cleared without a reload; ReturnId keeps its value.
        Note = "";
        Lines.Clear();
        Summary = Texts.Get("WhRet.InspectedNext");
        Info = damaged > 0
            ? Texts.Format("WhRet.InspectedDamaged", Display.Isolate(doc.Number), Display.Isolate(Display.AsQuantity(damaged)))
            : Texts.Format("WhRet.Inspected", Display.Isolate(doc.Number));
    }
}
