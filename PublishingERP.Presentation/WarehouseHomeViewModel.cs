using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// The keeper's home page: the open work lists, a few tiles counting the state of the store,
/// and the latest stock movements.
///
/// <para>With a keeper's own depot the page is scoped to it: the tiles count only its stock and
/// pending counts, the work lists only its paper, and the movements only its own. Without one
/// every location is counted, and customers' consignment stock gets a tile of its own.</para>
/// </summary>
public sealed class WarehouseHomeViewModel : PageViewModel
{
    /// <summary>Whole numbers with no decimals, formatted the same for every tile.</summary>
    internal static string Num(int n) => n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The same unit format the stock table uses; zero stays blank.</summary>
    internal static string Quantity(decimal v) => v == 0 ? "" : Display.AsQuantity(v);

    /// <summary>Opens another page by id.</summary>
    public Action<string>? OpenCommand { get; set; }

    /// <summary>Whether this device may be paired with a phone.</summary>
    public bool CanPairPhone { get; init; }

    /// <summary>
    /// Created on first use and then reused.
    /// </summary>
    private RelayCommand? _pairPhone;

    /// <summary>Opens the phone-pairing page.</summary>
    public RelayCommand PairPhone => _pairPhone ??= new RelayCommand(() => OpenCommand?.Invoke("PhonePair"));

    /// <summary>
    /// The open work lists — receipts, issues, transfers in transit, returns and write-off
    /// requests — each with its count and the command that opens its page.
    /// </summary>
    public IReadOnlyList<WorkItem> Work { get; }

    public string Greeting { get; }
    public string Hint { get; }
    public IReadOnlyList<DashboardTile> Tiles { get; }
    public IReadOnlyList<WhMoveRow> Recent { get; }

    /// <param name="s">The signed-in session — the stock to count.</param>
    /// <param name="user">Whose home this is (names the greeting).</param>
    /// <param name="warehouse">
    /// The keeper's own depot — <c>null</c> for a login allowed over every location.
    /// </param>
    public WarehouseHomeViewModel(ErpSession s, UserAccount user, string? warehouse = null)
    {
        // Every count below is taken once, when the page is built; the tiles do not refresh on
        // their own.
        var inv = s.Kernel.Inventory;
        bool Mine(string location) =>
            warehouse is null || string.Equals(location, warehouse, StringComparison.OrdinalIgnoreCase);

        // Shelf on hand per item — all warehouses, or just the keeper's own depot.
        var own = inv.Locations
            .Where(l => l.Kind is LocationKind.Own && Mine(l.Id))
            .Select(l => l.Id).ToList();
        // Customers' consignment stock is shown warehouse-wide only.
        var consigned = inv.Locations.Where(l => l.Kind is LocationKind.Consignment)
            .Select(l => l.Id).ToList();
        // Sums one item over the given locations; an empty list gives zero.
        decimal At(IEnumerable<string> locations, string item) => locations.Sum(l => inv.QuantityAt(item, l));
        // One entry per item, in the same order as the items, so the count of positives is the
        // number of items on hand.
        List<decimal> onHand = [.. inv.Items.Select(i => At(own, i.Id))];

        // Only the scoped captions use the depot name; it stays empty when there is no depot.
        var depotName = warehouse is null ? "" : Names.Location(s, warehouse);
        Greeting = Texts.Format("Wh.Home.Greeting", user.DisplayName);
        Hint = warehouse is null ? Texts.Get("Wh.Home.Hint") : Texts.Format("Wh.Home.HintScoped", depotName);

        // Items below LowThreshold, looked at over the last 90 days.
        var low = StockReports.Low(inv, s.Kernel.Documents, s.Kernel.Catalog, s.PrintOrders.Orders(), s.Today,
            LowThreshold, LowStockViewModel.Window, location: warehouse);
        // A count with no location belongs to the whole store, so it counts only for a keeper
        // without a depot; one with a location counts where it matches the keeper's depot.
        var pending = s.Stocktakes.Pending().Count(d => d.LocationId is null
            ? warehouse is null
            : Mine(d.LocationId));

        // The open work lists lead the home.
        var work = s.Warehouse;
        // Receipts are counted store-wide, because PendingReceipts takes no depot; the other lists
        // are narrowed to it.
        Work =
        [
            Pending("Wh.Work.Receipts", work.PendingReceipts().Count, "WhPendingReceipts", "Icon.Stock"),
            Pending("Wh.Work.Issues", work.Pending(warehouse).Count, "WhPendingIssues", "Icon.Deliver"),
            // Transfers in flight to this depot, or to every depot when there is none.
            Pending("Wh.Work.Transit", work.InTransit(warehouse).Count, "WhReceiveTransfer", "Icon.Movement"),
            Pending("Wh.Work.Returns", work.PendingReturns(warehouse).Count, "WhPendingReturns", "Icon.Return"),
            Pending("Wh.Work.WriteOffs", work.WriteOffRequests(warehouse).Count, "WhWriteOffRequest", "Icon.WriteOff"),
        ];
        // The item tile counts items with stock above zero; its caption gives their summed units,
        // e.g. 3 items at 40, 0 and 60 show 2 and 100.
        List<DashboardTile> tiles = [
            new DashboardTile(Texts.Get("Wh.Home.Items"), Num(onHand.Count(static q => q > 0)),
                // Isolated so the quantity keeps its own direction inside the caption.
                warehouse is null
                    ? Texts.Format("Wh.Home.ItemsCaption", Display.Isolate(Display.AsQuantity(onHand.Sum())))
                    : Texts.Format("Wh.Home.ItemsCaptionScoped", Display.Isolate(Display.AsQuantity(onHand.Sum())), depotName),
                "Icon.Stock"),
            new DashboardTile(Texts.Get("Wh.Home.Low"), Num(low.Count),
                warehouse is null
                    ? Texts.Format("Wh.Home.LowCaption", Display.Isolate(Display.AsQuantity(LowThreshold)))
                    : Texts.Format("Wh.Home.LowCaptionScoped", Display.Isolate(Display.AsQuantity(LowThreshold)), depotName),
                "Icon.Trend"),
        ];
        // Consignment stock sits outside every depot, so its tile appears only on an unscoped
        // home.
        if (warehouse is null)
            tiles.Add(new DashboardTile(Texts.Get("Wh.Home.Consigned"), Display.AsQuantity(inv.Items.Sum(i => At(consigned, i.Id))),
                Texts.Get("Wh.Home.ConsignedCaption"), "Icon.Distributor"));
        // The counts tile comes last, after the optional consignment tile, so its place does not
        // depend on scope.
        tiles.Add(new DashboardTile(Texts.Get("Wh.Home.Counts"), Num(pending), warehouse is null ? Texts.Get("Wh.Home.CountsCaption")
            : Texts.Format("Wh.Home.CountsCaptionScoped", depotName), "Icon.Stocktake"));
        Tiles = tiles;
        // Reverse assumes moves are stored oldest first, so the ten taken are the latest; a
        // document source shows its number, and ids stand in when a lookup fails.
        Recent = [.. inv.Moves.Where(m => Mine(m.LocationId)).Reverse().Take(10).Select(m => new WhMoveRow(
            Display.Date(m.Date),
            (m.SourceType == "Document"
                ? s.Kernel.Documents.Find(m.SourceId)?.Number : null) ?? m.SourceId,
            (inv.FindItem(m.ItemId) is { } item ? Names.Of(item) : m.ItemId),
            (inv.FindLocation(m.LocationId) is { } place ? Names.Of(place) : m.LocationId),
            Quantity(m.QuantityIn), Quantity(m.QuantityOut), m.Recorded.UserId))];
    }

    /// <summary>
    /// The "low stock" threshold the tiles share: an item with less than this on hand is low.
    /// </summary>
    public static readonly decimal LowThreshold = 100m;

    /// <summary>A work-list tile: its title, its count, and the command that opens its page.</summary>
    private WorkItem Pending(string title, int count, string command, string icon) =>
        new(Texts.Get(title), Num(count), icon, count > 0, new RelayCommand(() => OpenCommand?.Invoke(command)));
}

/// <summary>
/// One row of the warehouse home's recent-movements list, every cell already formatted:
/// date, document, item, location, in, out and the user who recorded it.
/// </summary>
public sealed record WhMoveRow(string Date, string Document, string Item, string Location,
    string In, string Out, string By);
