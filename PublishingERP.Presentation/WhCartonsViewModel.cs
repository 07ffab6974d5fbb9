namespace PublishingERP.Presentation;

using Application;
using Domain;

/// <summary>One item's line on the per-item carton screen — what it counts out in, and on hand in cartons.</summary>
/// <remarks>Same shape as <see cref="BinLine"/>: the value read when the screen loaded is what the save compares against.</remarks>
public sealed class CartonLine : ObservableObject
{
    private string _carton;

    internal CartonLine(StockItem item, decimal onHand)
    {
        ItemId = item.Id;
        Name = Names.Of(item);
        Isbn = item.Isbn ?? "";
        OnHand = onHand;
        Original = item.CartonQuantity;
        // Formatted invariantly so that Parsed reads back the same number, leaving an untouched
        // row unchanged.
        _carton = Original?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>Catalogue item the carton setting belongs to.</summary>
    public string ItemId { get; }

    /// <summary>Short catalogue code shown with the item, with the reading direction forced.</summary>
    public string Code => Display.Isolate(ItemId);

    /// <summary>Catalogue item name shown in the carton grid.</summary>
    public string Name { get; }

    /// <summary>ISBN shown beside the item.</summary>
    public string Isbn { get; }

    internal decimal OnHand { get; }

    /// <summary>The count read from the catalogue; null is what an item with no carton count carries.</summary>
    internal int? Original { get; }

    /// <summary>The new carton count, as typed. Compares unequal to <see cref="Original"/> only once it parses to a different number.</summary>
    public string CartonText
    {
        get => _carton;
        // The carton breakdown depends on the typed size, so it is raised with every change.
        set { if (Set(ref _carton, value ?? "")) Raise(nameof(InCartonsText)); }
    }

    /// <summary>The typed count, or null if the box is empty. Fails if it is not a whole number greater than 0.</summary>
    internal (bool Ok, int? Value) Parsed
    {
        get
        {
            // NumberStyles.None rejects signs, separators and decimals, and the v > 0 check
            // rejects 0. So "12" passes, while "-3", "1,000" and "0" fail.
            var text = Display.Western(CartonText).Trim();
            if (text.Length == 0) return (true, null);
            return int.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0
                ? (true, v)
                : (false, null);
        }
    }

    /// <summary>Whether the box now says something different from what was read from the catalogue.</summary>
    /// <remarks>A value that does not parse is always "changed", so the save reaches it and fails naming the item.</remarks>
    internal bool IsChanged => Parsed.Ok ? Parsed.Value != Original : true;

    /// <summary>
    /// What is on hand in the counting unit — cartons and what is loose.
    /// </summary>
    public string InCartonsText => Parsed.Ok && Parsed.Value is { } size
        ? CartonsText.Of(OnHand, size)
        : "";
}

/// <summary>A quantity said in the warehouse's own unit — cartons and what is loose.</summary>
public static class CartonsText
{
    /// <summary>The quantity in cartons and what is loose — or what is loose alone, when it is under one carton.</summary>
    public static string Of(decimal quantity, int size)
    {
        // A missing or non-positive size, or nothing on hand, gives empty text; this also guards
        // against dividing by zero.
        if (size <= 0 || quantity <= 0) return "";
        // For example, 250 copies in cartons of 100 gives 2 cartons and 50 loose. 40 copies gives
        // "40 loose" alone.
        var cartons = decimal.Floor(quantity / size);
        var remainder = quantity - cartons * size;
        return cartons == 0
            ? Texts.Format("Wh.Cartons.Loose", Display.Isolate(Display.AsQuantity(remainder)))
            : Texts.Format("Wh.Cartons.Text", Display.Isolate(Display.AsQuantity(cartons)),
                Display.Isolate(Display.AsQuantity(remainder)));
    }

    /// <summary>The quantity in cartons for an item, or empty when the item has no counting unit.</summary>
    public static string For(StockItem item, decimal quantity) => item.CartonQuantity is { } size
        ? Of(quantity, size) : "";
}

/// <summary>How many copies a carton of each item holds — set per item.</summary>
public sealed class WhCartonsViewModel : PageViewModel
{
    private readonly ErpSession _s;

    private string _search = "";

    private IReadOnlyList<CartonLine> _lines = Array.Empty<CartonLine>();

    public WhCartonsViewModel(ErpSession session)
    {
        _s = session;
        Save = new RelayCommand(() => Attempt(DoSave));
        Attempt(Reload);
    }

    /// <summary>Saves only the rows whose carton count changed.</summary>
    public RelayCommand Save { get; }

    /// <summary>The hint shown above the grid.</summary>
    public string Hint => Texts.Get("WhCartons.Hint");

    /// <summary>Narrows the screen to the items that match this.</summary>
    public string SearchText
    {
        get => _search;
        set { if (Set(ref _search, value ?? "")) Attempt(Reload); }
    }

    /// <summary>Every active item, with its current carton size and what is on hand.</summary>
    public IReadOnlyList<CartonLine> Lines
    {
        get => _lines;
        private set => Set(ref _lines, value);
    }

    private void Reload()
    {
        var inv = _s.Kernel.Inventory;
        // On hand is the sum over sellable locations only; other location kinds are left out of
        // the carton figure.
        Lines = inv.Items
            .Where(i => i.IsActive && WarehouseSearch.Matches(i, SearchText))
            .OrderBy(i => i.Kind).ThenBy(i => i.Id, StringComparer.Ordinal)
            .Select(i => new CartonLine(i, inv.Locations
                .Where(l => l.Kind == LocationKind.Own)
                .Sum(l => inv.QuantityAt(i.Id, l.Id))))
            .ToList();
    }

    private void DoSave()
    {
        var changed = Lines.Where(l => l.IsChanged).ToList();
        // Invalid text always counts as changed. It is checked first so the message names the item
        // instead of saying nothing changed.
        if (changed.FirstOrDefault(l => !l.Parsed.Ok) is { } bad)
            throw new DomainException(Texts.Format("WhCartons.Invalid", bad.ItemId));
        if (changed.Count == 0) throw new DomainException(Texts.Get("WhBins.NothingChanged"));

        // A null value is sent for an emptied box, which clears the item's carton count.
        var n = SessionCommands.Do(_s, _s.Warehouse.SaveCartons,
            (IReadOnlyList<CartonEntry>)changed.Select(l => new CartonEntry(l.ItemId, l.Parsed.Value)).ToList());
        // Reloading makes the saved counts the new Original, so the rows stop counting as changed.
        Reload();
        Info = Texts.Format("WhCartons.Saved", n);
    }
}
