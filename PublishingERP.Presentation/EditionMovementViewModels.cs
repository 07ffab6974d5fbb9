using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// What an edition movement screen needs: the edition, the lists to choose from, a date and a
/// quantity. Each screen decides where the stock is drawn from and what clicking Save posts.
/// </summary>
public abstract class EditionMovementViewModel : PageViewModel
{
    private string? _edition;
    private string _date = "";
    private string _quantity = "";
    private string _available = "";

    protected EditionMovementViewModel(ErpSession session)
    {
        S = session;
        Editions = PublishingLists.StockedBooks(session);
        Distributors = PublishingLists.Parties(session, PartyRoles.Distributor);
        Warehouses = PublishingLists.Warehouses(session);
        // AfterPost runs only when Post did not throw, so a failed post keeps the entered
        // quantity.
        Save = new RelayCommand(() => Attempt(() => { Post(); AfterPost(); }));
        DateText = Display.Date(session.Today);
    }

    protected ErpSession S { get; }

    public IReadOnlyList<Choice<string>> Editions { get; }
    public IReadOnlyList<Choice<string>> Distributors { get; }
    public IReadOnlyList<Choice<string>> Warehouses { get; }
    public RelayCommand Save { get; }

    public string DateText { get => _date; set => Set(ref _date, value ?? ""); }
    public string QuantityText
    {
        get => _quantity;
        set
        {
            if (Set(ref _quantity, value ?? ""))
            {
                OnQuantityChanged();
            }
        }
    }

    protected virtual void OnQuantityChanged() { }
    public string AvailableText { get => _available; protected set => Set(ref _available, value); }

    public string? EditionCode
    {
        get => _edition;
        set
        {
            if (Set(ref _edition, value))
            {
                OnEditionChanged();
            }
        }
    }

    protected virtual void OnEditionChanged() => RefreshAvailable();

    /// <summary>
    /// Read afresh on each Post, so it follows whatever edition is selected at that moment.
    /// </summary>
    protected Edition CurrentEdition => PublishingLists.Edition(S, EditionCode);

    /// <summary>The stock of the chosen edition at the location it is drawn from.</summary>
    protected void RefreshAvailable() =>
        AvailableText = EditionCode is { } code && SourceLocation is { } at
            ? Texts.Format("Sale.Available", Display.AsQuantity(S.Kernel.Inventory.QuantityAt(S.Kernel.Catalog.GetEdition(code).StockItemId, at)))
            : "";

    protected decimal Quantity() => PublishingLists.Amount(QuantityText, "Pub.QuantityInvalid");
    /// <summary>
    /// Zero is written bare, since the currency format would pad it with decimals.
    /// </summary>
    protected string Money(decimal v) => v == 0 ? "0" : Display.Money(v, S.Currency.Decimals);
    protected DateOnly Date() => VoucherText.Date(DateText);

    /// <summary>The location the stock is drawn from.</summary>
    protected abstract string? SourceLocation { get; }

    protected abstract void Post();

    protected virtual void AfterPost()
    {
        QuantityText = "";
        RefreshAvailable();
    }
}

/// <summary>
/// Market stock becomes a distributor's stock, held in the warehouse of possession
/// but counted at the distributor's place until it is sold through or returned.
/// </summary>
public sealed class ConsignmentDeliveryViewModel : EditionMovementViewModel
{
    private string? _distributor;
    private string? _warehouse;
    private string? _location;

    public ConsignmentDeliveryViewModel(ErpSession session) : base(session)
    {
        // The distributor is set first so its locations are filled before the edition triggers the
        // stock figure.
        DistributorCode = Distributors.FirstOrDefault()?.Value;
        WarehouseCode = VoucherText.DefaultWarehouse(Warehouses)?.Value;
        // Set last, since RefreshAvailable needs the warehouse already chosen to show a figure.
        EditionCode = Editions.FirstOrDefault()?.Value;
    }

    public string Hint => Texts.Get("Pub.Consign.Hint");

    /// <summary>
    /// Choosing a distributor fills in their own consignment locations — a movement must name
    /// one of them.
    /// </summary>
    public string? DistributorCode
    {
        get => _distributor;
        set
        {
            if (!Set(ref _distributor, value))
            {
                return;
            }

            // Rebuilt on each change so a location of a previous distributor can never stay
            // selected; none found leaves LocationCode null and Post refuses.
            Locations = PublishingLists.ConsignmentLocations(S, value);
            Raise(nameof(Locations));
            LocationCode = Locations.FirstOrDefault()?.Value;
        }
    }

    public string? WarehouseCode
    {
        get => _warehouse;
        set
        {
            if (Set(ref _warehouse, value))
            {
                RefreshAvailable();
            }
        }
    }

    public string? LocationCode { get => _location; set => Set(ref _location, value); }

    public IReadOnlyList<Choice<string>> Locations { get; private set; } = [];

    /// <summary>
    /// Stock is drawn from the chosen warehouse, not the consignment location.
    /// </summary>
    protected override string? SourceLocation => _warehouse;

    protected override void Post()
    {
        var edition = CurrentEdition;
        // The edition is read before the checks, so a missing edition fails first.
        if (DistributorCode is not { } distributor)
        {
            throw new DomainException(Texts.Get("Pub.DistributorRequired"));
        }

        if (WarehouseCode is not { } warehouse)
        {
            throw new DomainException(Texts.Get("Pub.WarehouseRequired"));
        }

        if (LocationCode is not { } location)
        {
            throw new DomainException(Texts.Get("Pub.LocationRequired"));
        }

        var quantity = Quantity();
        var doc = SessionCommands.Do(S, S.Operations.DeliverOnConsignment,
            Date(), S.Kernel.CompanyId, S.Kernel.BranchId, distributor, edition, warehouse, location, quantity);
        // Quantity is shown with zero decimals through the money formatter; a fractional quantity
        // is rounded in the message only.
        Info = Texts.Format("Pub.Consign.Posted", doc.Number, Display.Money(quantity, 0), VoucherText.PartyName(S, distributor));
    }
}
