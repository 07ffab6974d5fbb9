namespace PublishingERP.Presentation;

using Application;
using Domain;

/// <summary>One item's line on the bin screen — its stock and its shelf at the chosen warehouse.</summary>
/// <remarks>The bin read when the screen loaded is what the save compares against.</remarks>
public sealed class BinLine : ObservableObject
{
    private string _bin;

    internal BinLine(StockItem item, decimal quantity, string? bin)
    {
        ItemId = item.Id;
        Name = Names.Of(item);
        Isbn = item.Isbn ?? "";
        Quantity = quantity;
        // A missing bin is held as empty, so IsChanged compares strings and never null.
        Original = bin ?? "";
        _bin = Original;
    }

    /// <summary>Catalogue item the bin belongs to.</summary>
    public string ItemId { get; }

    /// <summary>Short catalogue code shown with the item, with the reading direction forced.</summary>
    public string Code => Display.Isolate(ItemId);

    /// <summary>Catalogue item name shown in the bin grid.</summary>
    public string Name { get; }

    /// <summary>ISBN shown beside the item.</summary>
    public string Isbn { get; }

    internal decimal Quantity { get; }

    /// <summary>The quantity at the warehouse, formatted for display.</summary>
    public string QuantityText => Display.AsQuantity(Quantity);

    /// <summary>The bin read from the warehouse; empty when the item has none.</summary>
    internal string Original { get; }

    /// <summary>The bin as typed.</summary>
    public string BinText
    {
        get => _bin;
        // Null becomes empty, so Trim in IsChanged and DoSave is always safe.
        set => Set(ref _bin, value ?? "");
    }

    /// <summary>Whether the typed bin differs from the one read on load.</summary>
    internal bool IsChanged => !string.Equals(BinText.Trim(), Original, StringComparison.Ordinal);
}

/// <summary>Where books get their shelf, one warehouse at a time.</summary>
public sealed class WhBinsViewModel : WarehousePageViewModel
{
    private bool _onlyWithoutBin;
    private string _search = "";
    private string _summary = "";

    private bool _onlyWithStock = true;

    private IReadOnlyList<BinLine> _lines = Array.Empty<BinLine>();

    public WhBinsViewModel(ErpSession session, string? warehouse = null) : base(session, warehouse)
    {
        Save = new RelayCommand(() => Attempt(DoSave));
        // Only rows with positive stock get a label, one each. It works on the listed lines, so
        // the search and filters also limit what is printed.
        PrintLabels = new RelayCommand(() => this.PrintDocument(
            S, () => PrintBuilder.Labels(S, LabelKind.Shelf, LocationId,
                Lines.Where(l => l.Quantity > 0).Select(l => (l.ItemId, 1)).ToList()),
            open: false));
        Attempt(Reload);
    }

    /// <summary>Saves only the rows whose bin changed.</summary>
    public RelayCommand Save { get; }

    /// <summary>Prints one shelf label for each listed item that has stock.</summary>
    public RelayCommand PrintLabels { get; }

    /// <summary>The hint shown above the grid.</summary>
    public string Hint => Texts.Get("WhBins.Hint");

    /// <summary>Narrows the list to the items that match this.</summary>
    public string SearchText
    {
        get => _search;
        set { if (Set(ref _search, value ?? "")) Attempt(Reload); }
    }

    /// <summary>Show only warehouse bins that contain stock.</summary>
    public bool OnlyWithStock
    {
        get => _onlyWithStock;
        set { if (Set(ref _onlyWithStock, value)) Attempt(Reload); }
    }

    /// <summary>Filters warehouse bins to rows that have no bin yet.</summary>
    public bool OnlyWithoutBin
    {
        get => _onlyWithoutBin;
        set { if (Set(ref _onlyWithoutBin, value)) Attempt(Reload); }
    }

    /// <summary>Loaded warehouse stock lines for the selected warehouse.</summary>
    public IReadOnlyList<BinLine> Lines
    {
        get => _lines;
        private set => Set(ref _lines, value);
    }

    /// <summary>Current warehouse bin page summary text.</summary>
    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    protected override void Reload()
    {
        var inv = S.Kernel.Inventory;
        // With no warehouse chosen, the grid is emptied and the summary asks for one.
        if (LocationId is not { } loc)
        {
            Lines = Array.Empty<BinLine>();
            Summary = Texts.Get("Pub.WarehouseRequired");
            return;
        }
        Lines = inv.Items
            .Where(i => i.IsActive && WarehouseSearch.Matches(i, SearchText))
            .OrderBy(i => i.Id, StringComparer.Ordinal)
            .Select(i => new BinLine(i, inv.QuantityAt(i.Id, loc), inv.BinOf(i.Id, loc)))
            .Where(l => (!OnlyWithStock || l.Quantity != 0) && (!OnlyWithoutBin || l.Original.Length == 0))
            .ToList();
        // The second figure counts the listed items that have no bin yet.
        Summary = Texts.Format("WhBins.Summary", Lines.Count, Lines.Count(l => l.Original.Length == 0));
    }

    private void DoSave()
    {
        if (LocationId is not { } loc) throw new DomainException(Texts.Get("Pub.WarehouseRequired"));
        // Bins are saved trimmed. Clearing the box saves an empty bin for that item.
        var entries = Lines.Where(l => l.IsChanged)
            .Select(l => new BinEntry(l.ItemId, l.BinText.Trim())).ToList();
        // Fails rather than sending an empty save.
        if (entries.Count == 0) throw new DomainException(Texts.Get("WhBins.NothingChanged"));
        var n = SessionCommands.Do(S, S.Warehouse.SaveBins, loc, (IReadOnlyList<BinEntry>)entries);
        // Reloading makes the saved bins the new Original; otherwise saved rows would still count
        // as changed.
        Reload();
        Info = Texts.Format("WhBins.Saved", n);
    }
}
