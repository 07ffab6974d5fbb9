/*
 * Four page view models for book-edition stock held on consignment. Three of them give stock to a
 * distributor's consignment location, take it back into a warehouse, or write it off from a
 * warehouse, and the fourth lists what every consignment location holds. The three movement models
 * extend EditionMovementViewModel, override SourceLocation, and post by checking their fields and
 * passing typed arguments to SessionCommands.Do with an operation taken from the session. Choosing
 * a distributor reloads its consignment locations and selects the first one, whose setter then
 * calls RefreshAvailable. The stock listing builds its rows and summary once, in its constructor.
 */
using System.Collections.Generic;
using System.Linq;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>Give books to a distributor on consignment (<c>بضاعة أمانة</c>).</summary>
public sealed class ConsignmentSaleViewModel : EditionMovementViewModel
{
    private string? _distributor;
    private string? _location;
    private string _price = "";
    private string _commission = "";
    private string _preview = "";

    public IReadOnlyList<Choice<string>> Locations { get; private set; } = [];

    public ConsignmentSaleViewModel(ErpSession session)
        : base(session)
    {
        // The distributor is set first, so its locations are loaded and one is selected before the
        // edition is chosen. The commission starts at 25 percent, and its setter runs Preview.
        DistributorCode = Distributors.FirstOrDefault()?.Value;
        EditionCode = Editions.FirstOrDefault()?.Value;
        CommissionText = "25";
    }

    public string Hint => Texts.Get("Pub.ConsignSale.Hint");
    public string PreviewText { get => _preview; private set => Set(ref _preview, value); }

    /// <summary>The distributor; choosing one lists that distributor's consignment locations.</summary>
    public string? DistributorCode
    {
        get => _distributor;
        set
        {
            // Set reports whether the value changed. An unchanged distributor keeps the current
            // location list and selection.
            if (!Set(ref _distributor, value)) return;
            Locations = PublishingLists.ConsignmentLocations(S, value);
            // Locations has a plain private setter, so the change has to be raised by hand for
            // bindings to see the new list.
            Raise(nameof(Locations));
            // This is null when the distributor has no consignment locations, and Post then
            // rejects the entry.
            LocationCode = Locations.FirstOrDefault()?.Value;
        }
    }

    public string? LocationCode { get => _location; set { if (Set(ref _location, value)) RefreshAvailable(); } }

    /// <summary>
    /// A null price is stored as an empty string, which the preview treats as unparseable.
    /// </summary>
    public string PriceText { get => _price; set { if (Set(ref _price, value ?? "")) Preview(); } }
    protected override void OnQuantityChanged() => Preview();

    public string CommissionText { get => _commission; set { if (Set(ref _commission, value ?? "")) Preview(); } }

    protected override string? SourceLocation => _location;

    private void SuggestPrice()
    {
        string? code = EditionCode;
        if (code is null) return;
        StockItem? item = S.Kernel.Inventory.FindItem(S.Kernel.Catalog.GetEdition(code).StockItemId);
        // The price is written in the invariant culture so that VoucherText.TryAmount can read it
        // back. It is left empty when the stock item or its sale price is missing.
        PriceText = item?.SalePrice is { } price ? price.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
    }

    private void Preview()
    {
        // The preview is blanked whenever a field fails to parse or the quantity is not positive.
        // The commission range is checked only in Post.
        if (!VoucherText.TryAmount(QuantityText, out decimal quantity) || quantity <= 0 ||
            !VoucherText.TryAmount(PriceText, out decimal price) ||
            !VoucherText.TryAmount(CommissionText, out decimal commission))
        {
            PreviewText = ""; return;
        }
        // Both figures are rounded by the session currency, and the net is the difference of the
        // rounded values. For example, quantity 10 at price 12.50 with commission 25 gives value
        // 125.00, slice 31.25 and net 93.75.
        decimal value = S.Currency.Round(quantity * price);
        decimal slice = S.Currency.Round(value * commission / 100);
        PreviewText = Texts.Format("Pub.ConsignSale.Preview",
            [Money(value), Money(slice), Money(value - slice)]);
    }

    protected override void Post()
    {
        Edition edition = CurrentEdition;
        string distributor = DistributorCode ?? throw new DomainException(Texts.Get("Pub.DistributorRequired"));
        string location = LocationCode ?? throw new DomainException(Texts.Get("Pub.LocationRequired"));
        decimal qty = Quantity();
        decimal price = PublishingLists.Amount(PriceText, "Voucher.AmountInvalid");
        // The commission must satisfy 0 ≤ c < 100 as a percentage. It is passed on as a fraction,
        // so 25 becomes 0.25.
        if (!VoucherText.TryAmount(CommissionText, out decimal commission) || commission < 0 || commission >= 100)
            throw new DomainException(Texts.Get("Pub.CommissionInvalid"));

        // The operation returns the posted document together with the computed amounts, and the
        // message uses the value and the slice.
        var (document, value, cost, slice) = SessionCommands.Do(S, S.Operations.ReportConsignmentSale,
            Date(), S.Kernel.CompanyId, S.Kernel.BranchId, distributor, edition, location, qty, price,
            commission / 100);
        Info = Texts.Format("Pub.ConsignSale.Posted",
            document.Number, Money(value), Money(slice));
    }

    protected override void AfterPost()
    {
        base.AfterPost();
        // Preview is recomputed after the base step, so the preview matches whatever the fields
        // hold once posting has finished.
        Preview();
    }

    protected override void OnEditionChanged()
    {
        // SuggestPrice sets PriceText, which already previews when the price changes. The final
        // Preview covers an unchanged price with a new edition.
        SuggestPrice();
        RefreshAvailable();
        Preview();
    }
}

/// <summary>Take consigned books back from a distributor.</summary>
public sealed class ConsignmentReturnViewModel : EditionMovementViewModel
{
    private string? _distributor;
    private string? _location;
    private string? _warehouse;

    public IReadOnlyList<Choice<string>> Locations { get; private set; } = [];

    public ConsignmentReturnViewModel(ErpSession session)
        : base(session)
    {
        DistributorCode = Distributors.FirstOrDefault()?.Value;
        // The default warehouse is the one that receives the returned books.
        WarehouseCode = VoucherText.DefaultWarehouse(Warehouses)?.Value;
        EditionCode = Editions.FirstOrDefault()?.Value;
    }

    public string Hint => Texts.Get("Pub.ConsignReturn.Hint");

    public string? DistributorCode
    {
        get => _distributor;
        set
        {
            if (!Set(ref _distributor, value)) return;
            Locations = PublishingLists.ConsignmentLocations(S, value);
            Raise(nameof(Locations));
            LocationCode = Locations.FirstOrDefault()?.Value;
        }
    }

    public string? LocationCode { get => _location; set { if (Set(ref _location, value)) RefreshAvailable(); } }

    public string? WarehouseCode { get => _warehouse; set => Set(ref _warehouse, value); }

    /// <summary>
    /// Returned stock leaves the consignment location, so availability is measured there and not in
    /// the warehouse.
    /// </summary>
    protected override string? SourceLocation => _location;

    protected override void Post()
    {
        Edition edition = CurrentEdition;
        string distributor = DistributorCode ?? throw new DomainException(Texts.Get("Pub.DistributorRequired"));
        string location = LocationCode ?? throw new DomainException(Texts.Get("Pub.LocationRequired"));
        string warehouse = WarehouseCode ?? throw new DomainException(Texts.Get("Pub.WarehouseRequired"));
        decimal qty = Quantity();

        // Stock moves from the distributor's location into the chosen warehouse for the parsed
        // quantity.
        Document document = SessionCommands.Do(S, S.Operations.ReturnFromConsignment,
            Date(), S.Kernel.CompanyId, S.Kernel.BranchId, distributor, edition, location, warehouse, qty);
        Info = Texts.Format("Pub.ConsignReturn.Posted",
            document.Number, Display.Money(qty, 0), VoucherText.PartyName(S, distributor));
    }
}

/// <summary>Write off a book that was lost or destroyed.</summary>
public sealed class WriteOffViewModel : EditionMovementViewModel
{
    private string? _warehouse;
    private string _reason = "";

    public WriteOffViewModel(ErpSession session)
        : base(session)
    {
        WarehouseCode = VoucherText.DefaultWarehouse(Warehouses)?.Value;
        EditionCode = Editions.FirstOrDefault()?.Value;
    }

    public string Hint => Texts.Get("Pub.WriteOff.Hint");

    public string Reason { get => _reason; set => Set(ref _reason, value ?? ""); }

    /// <summary>
    /// A write-off draws from the warehouse, so changing it refreshes the available quantity.
    /// </summary>
    public string? WarehouseCode { get => _warehouse; set { if (Set(ref _warehouse, value)) RefreshAvailable(); } }

    protected override string? SourceLocation => _warehouse;

    protected override void Post()
    {
        Edition edition = CurrentEdition;
        string warehouse = WarehouseCode ?? throw new DomainException(Texts.Get("Pub.WarehouseRequired"));
        // A whitespace-only reason is rejected, and the reason is trimmed before it is posted.
        if (string.IsNullOrWhiteSpace(Reason)) throw new DomainException(Texts.Get("Pub.ReasonRequired"));
        decimal qty = Quantity();

        Document document = SessionCommands.Do(S, S.Operations.WriteOff,
            Date(), S.Kernel.CompanyId, S.Kernel.BranchId, edition, warehouse, qty, Reason.Trim());
        Info = Texts.Format("Pub.WriteOff.Posted", document.Number, Display.Money(qty, 0));
    }

    protected override void AfterPost()
    {
        base.AfterPost();
        // The reason is cleared after each posting, so the next write-off needs a fresh one.
        Reason = "";
    }
}

/// <summary>One book held at one distributor's consignment location.</summary>
public sealed record ConsignmentStockRow(
    string Distributor, string Location, string Edition, string Quantity, string Value);

/// <summary>
/// A read-only listing computed once when the page is built. It does not update after later
/// postings.
/// </summary>
public sealed class ConsignmentStockViewModel : PageViewModel
{
    public ConsignmentStockViewModel(ErpSession s)
    {
        InventoryEngine inventory = s.Kernel.Inventory;
        int decimals = s.Currency.Decimals;
        var rows = new List<ConsignmentStockRow>();
        decimal total = 0m;

        // Locations and goods items are ordered by ordinal id, so rows come out grouped by
        // location in a stable order.
        foreach (StockLocation location in inventory.Locations
                     .Where(l => l.Kind == LocationKind.Consignment)
                     .OrderBy(l => l.Id, System.StringComparer.Ordinal))
        {
            foreach (StockItem item in inventory.Items
                         .Where(i => StockItemKinds.IsGoods(i.Kind))
                         .OrderBy(i => i.Id, System.StringComparer.Ordinal))
            {
                decimal on = inventory.QuantityAt(item.Id, location.Id);
                // Only zero balances are skipped, so a negative balance still gets a row.
                if (on == 0) continue;
                // Each row is valued at quantity times average cost, rounded by the currency, and
                // the summary total adds these rounded values. For example, 40 on hand at average
                // cost 3.125 with two decimals gives 125.00.
                decimal value = s.Currency.Round(on * inventory.AverageCost(item.Id));
                total += value;
                rows.Add(new ConsignmentStockRow(
                    location.PartnerId is null ? "" : VoucherText.PartyName(s, location.PartnerId),
                    Names.Of(location), Names.Of(item), Display.AsQuantity(on), Display.Money(value, decimals)));
            }
        }
        Rows = rows;
        // The summary counts rows, that is, location-and-item pairs, not distinct books.
        Summary = Texts.Format("Pub.ConsignStock.Summary", rows.Count, VoucherText.Total(total, decimals));
    }

    public IReadOnlyList<ConsignmentStockRow> Rows { get; }
    public string Summary { get; }
    public string Hint => Texts.Get("Pub.ConsignStock.Hint");
}
