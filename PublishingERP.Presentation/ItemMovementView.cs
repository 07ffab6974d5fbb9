using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One dated line of one item's history: the balance the item reaches after the movement, not only the movement, so the reader sees the
/// board's place in the chain rather than a column of figures that has to be added up by hand.</summary>
public sealed record ItemMoveRow(
    string Date,
    string Location,
    string Document,
    string Txt,
    string Inbound,
    string Outbound,
    string Balance);

/// <summary>One item's movement over a period, at one warehouse or at all of them, with the running balance beside each line.</summary>
public sealed class ItemMovementViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private string _item;
    private string _location;
    private string _from = "";
    private string _to = "";
    private string _summary = "";
    private IReadOnlyList<ItemMoveRow> _rows = Array.Empty<ItemMoveRow>();

    public ItemMovementViewModel(ErpSession session, string warehouse = null)
    {
        _s = session;
        // Null shows every warehouse; a code set here disables LocationId's setter, so the view
        // stays on that warehouse for its whole life.
        _fixed = warehouse;
        Items = session.Kernel.Inventory.Items
            .OrderBy(i => i.Id, StringComparer.Ordinal)
            .Select(i => new Choice<string>(i.Id, i.Id + " — " + Names.Of(i))).ToList();
        Locations = new[] { new Choice<string>(null, Texts.Get("Stock.AllLocations")) }
            .Concat(session.Kernel.Inventory.Locations
                .OrderBy(l => l.Id, StringComparer.Ordinal)
                .Select(l => new Choice<string>(l.Id, l.Id + " — " + Names.Of(l))))
            .ToList();
        // The selected warehouse starts as the fixed one, or null for all warehouses, so the first
        // Load already applies the lock.
        _location = warehouse;
        // With no items in the inventory this stays null, and Load then shows the no-item summary
        // instead of rows.
        _item = Items.FirstOrDefault()?.Value;
        Refresh = new RelayCommand(() => Attempt(Load));
        // The constructor loads directly rather than through Attempt, so a failure here reaches
        // whoever builds the view.
        Load();
    }

    /// <summary>null walks every board; a code pins the question to one of them.</summary>
    private readonly string _fixed;

    public IReadOnlyList<Choice<string>> Items { get; }
    public IReadOnlyList<Choice<string>> Locations { get; }

    public RelayCommand Refresh { get; }

    public string Hint => Texts.Get("Stock.MovementHint");

    /// <summary>The history is of one item, so it is picked before anything is shown.</summary>
    public string ItemId
    {
        get => _item;
        set { if (Set(ref _item, value)) Attempt(Load); }
    }

    /// <summary>null for every board; its own page presets this to the board it belongs to and locks the choice.</summary>
    public string LocationId
    {
        get => _location;
        // The set is short-circuited while a warehouse is fixed, so the value never changes and no
        // reload happens.
        set { if (_fixed is null && Set(ref _location, value)) Attempt(Load); }
    }

    /// <summary>A page that lives at one warehouse has no choice to make at that warehouse's own ledger.</summary>
    public bool IsLocationFixed => _fixed is not null;

    /// <summary>
    /// Falls back to the isolated raw code when the fixed warehouse is not among the listed
    /// locations.
    /// </summary>
    public string LocationFixedText => _fixed is null ? "" : (Locations
        .FirstOrDefault(l => l.Value == _fixed)?.Display ?? Display.Isolate(_fixed));

    /// <summary>Inclusive, YYYY-MM-DD, blank for unbounded.</summary>
    public string FromText { get => _from; set => Set(ref _from, value ?? ""); }

    /// <summary>Inclusive, YYYY-MM-DD, blank for unbounded.</summary>
    public string ToText { get => _to; set => Set(ref _to, value ?? ""); }

    public IReadOnlyList<ItemMoveRow> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    private string LocationName(string id)
    {
        var l = _s.Kernel.Inventory.FindLocation(id);
        return l is null ? Display.Isolate(id) : Names.Of(l);
    }

    private void Load()
    {
        // Zero quantities print blank so each row shows only the side that moved; the balance
        // column still prints its zeros.
        string Qty(decimal v) => v == 0 ? "" : Display.AsQuantity(v);

        if (_item is null)
        {
            Rows = Array.Empty<ItemMoveRow>();
            Summary = Texts.Get("Stock.NoItem");
            return;
        }
        // The period bounds are read only on load, so editing the dates alone does not refresh the
        // rows.
        var from = VoucherText.OptionalDate(FromText);
        var to = VoucherText.OptionalDate(ToText);
        var rows = new List<ItemMoveRow>();
        var held = 0m;
        var before = 0m;
        var inTotal = 0m;
        var outTotal = 0m;

        // The running balance is accumulated over every matching movement, including those outside the period, so the figure printed beside a
        // line is the real position on that day rather than an arithmetic that restarts at the top of the page.
        foreach (var m in _s.Kernel.Inventory.Moves
                     .Where(m => string.Equals(m.ItemId, _item, StringComparison.OrdinalIgnoreCase)
                              && (_location is null || string.Equals(m.LocationId, _location, StringComparison.OrdinalIgnoreCase))))
        {
            held += m.QuantityIn - m.QuantityOut;
            // Movements before the period still feed the balance; "before" keeps the last of them
            // as the opening balance, e.g. +10 and -3 before the start open the page at 7.
            if (from is { } a && m.Date < a)
            {
                before = held;
                continue;
            }
            // Movements after the end are skipped and taken back out of held, so the closing
            // figure stops at the end of the period.
            if (to is { } b && m.Date > b) { held -= m.QuantityIn - m.QuantityOut; continue; }
            inTotal += m.QuantityIn;
            outTotal += m.QuantityOut;
            rows.Add(new ItemMoveRow(
                Display.Date(m.Date),
                LocationName(m.LocationId),
                Display.Isolate(DocumentNumber(m)),
                DataText.Of(m.Description),
                Qty(m.QuantityIn),
                Qty(m.QuantityOut),
                Display.AsQuantity(held)));
        }
        // The summary gives the row count, the opening balance, the totals in and out for the
        // period and the final balance.
        Rows = rows;
        Summary = Texts.Format("Stock.MovementSummary",
            rows.Count, Display.Isolate(Display.AsQuantity(before)),
            Display.Isolate(Display.AsQuantity(inTotal)), Display.Isolate(Display.AsQuantity(outTotal)),
            Display.Isolate(Display.AsQuantity(held)));
    }

    private string DocumentNumber(StockMove m)
        => m.SourceType == "Document" ? _s.Kernel.Documents.Find(m.SourceId)?.Number ?? m.SourceId : m.SourceId;
}
