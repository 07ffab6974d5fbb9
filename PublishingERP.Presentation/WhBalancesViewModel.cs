namespace PublishingERP.Presentation;

/// <summary>
/// What stands where: one row per article per location that holds any of it, with the article's
/// bin there, the quantity and the cartons it makes.
///
/// <para>With a keeper's own warehouse the location is fixed to it. Without one the box offers
/// every location, all of them by default. Typing part of an item's name, code or ISBN filters
/// the list.</para>
/// </summary>
public sealed class WhBalancesViewModel : ReportViewModel
{
    /// <summary>Every location by kind then id, or just the keeper's own warehouse.</summary>
    private readonly IReadOnlyList<Choice<string>> _locations;

    /// <summary>The keeper's own warehouse, or none for a keeper over every location.</summary>
    private readonly string? _warehouse;

    /// <summary>
    /// Runs the report for one keeper. <paramref name="warehouse"/> is the keeper's own depot —
    /// with one the location box shows it and no other; with none (a keeper over the whole
    /// tree) the box defaults to every location.
    /// </summary>
    public WhBalancesViewModel(ErpSession s, string search = "", string? warehouse = null) : base(s,
        "WhBalances")
    {
        // A set warehouse overrides whatever the location box holds, so Build reads it ahead of
        // ChoiceValue.
        _warehouse = warehouse;
        // The leading choice carries a null value, which Build reads as every location; the list
        // is ordered the same way as the report rows.
        _locations = warehouse is null
            ? [new(null, Texts.Get("Stock.AllLocations")),
               .. s.Kernel.Inventory.Locations
                   .OrderBy(static l => l.Kind).ThenBy(static l => l.Id, StringComparer.Ordinal)
                   .Select(l => new Choice<string>(l.Id, Names.Of(l)))]
            : [new(warehouse, Names.Location(s, warehouse))];
        // The span is left empty: balances are a snapshot, not a period.
        Start(number: "", choice: warehouse, search: search);
    }

    public override string ChoiceLabel => Texts.Get("Stock.Location");
    public override IReadOnlyList<Choice<string>> Choices => _locations;

    /// <inheritdoc />
    public override string? FixedChoiceText => _warehouse is null ? null : _locations[0].Display;

    public override string SearchLabel => Texts.Get("Wh.Search");

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Card.Code", ReportCell.Code, 140, 1.4f), Col("Col.Item", ReportCell.Text, 0, 3.2f),
        Col("Rep.Col.Isbn", ReportCell.Code, 170, 1.8f), Col("Col.Location", ReportCell.Text, 200, 1.8f),
        Col("WhBins.Col.Bin", ReportCell.Code, 150, 1.3f), Col("Col.Quantity", ReportCell.Quantity, 110, 1.1f),
        Col("WhBalances.Col.Cartons", ReportCell.Text, 150, 1.4f),
    ];

    /// <summary>
    /// Rows run item by item in code order, then by location in kind-then-id order, so one
    /// article's locations sit together.
    /// </summary>
    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        var inventory = S.Kernel.Inventory;
        // A null here means no filter: every location passes the test below.
        var only = _warehouse ?? ChoiceValue;
        List<Domain.StockLocation> locations = [.. inventory.Locations
            .Where(l => only is null || string.Equals(l.Id, only, StringComparison.OrdinalIgnoreCase))
            .OrderBy(static l => l.Kind).ThenBy(static l => l.Id, StringComparer.Ordinal)];
        List<object?[]> rows = [];
        var units = 0m;
        foreach (var item in inventory.Items
            .Where(i => WarehouseSearch.Matches(i, SearchText))
            .OrderBy(static i => i.Id, StringComparer.Ordinal))
        foreach (var place in locations)
        {
            var quantity = inventory.QuantityAt(item.Id, place.Id);
            // Only nonzero quantities make a row, so an article held nowhere is absent rather than
            // shown as zero.
            if (quantity == 0) continue;
            // The summary total adds every row's quantity across locations, so an article in three
            // places counts three times toward it.
            units += quantity;
            rows.Add([item.Id, Names.Of(item), item.Isbn ?? "", Names.Of(place),
                inventory.BinOf(item.Id, place.Id) ?? "", quantity, CartonsText.For(item, quantity)]);
        }
        // Isolated so the total keeps its own direction inside the translated sentence.
        return (rows, Texts.Format("Wh.Sum.Balances", rows.Count, Display.Isolate(Display.AsQuantity(units))));
    }
}
