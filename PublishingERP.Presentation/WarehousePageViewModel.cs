namespace PublishingERP.Presentation;

using Application;
using Domain;

/// <summary>A warehouse page that works on one warehouse at a time — fixed by whoever opened it, or chosen.</summary>
public abstract class WarehousePageViewModel : PageViewModel
{
    protected readonly ErpSession S;
    private readonly string? _fixed;
    private string? _location;

    protected WarehousePageViewModel(ErpSession session, string? warehouse)
    {
        S = session;
        _fixed = warehouse;
        Warehouses = PublishingLists.Warehouses(session);
        // With no warehouse given, the picker's default is used. A given id takes the list's own
        // spelling when it matches ignoring case, or stays as given when it is not listed.
        _location = warehouse is null
            ? VoucherText.DefaultWarehouse(Warehouses)?.Value
            : Warehouses.FirstOrDefault(w => string.Equals(w.Value, warehouse, StringComparison.OrdinalIgnoreCase))?.Value ?? warehouse;
    }

    /// <summary>Reads the page again for the current warehouse.</summary>
    protected abstract void Reload();

    /// <summary>The warehouses the picker offers.</summary>
    public IReadOnlyList<Choice<string>> Warehouses { get; }

    /// <summary>Whether the page was opened for one warehouse and cannot change it.</summary>
    public bool IsLocationFixed => _fixed is not null;

    /// <summary>The name of the fixed warehouse, or empty when the picker is used.</summary>
    public string LocationFixedText => _fixed is null ? "" : Names.Location(S, _fixed);

    /// <summary>The warehouse the page works on.</summary>
    public string? LocationId
    {
        get => _location;
        // A fixed page ignores changes. Otherwise the page reloads only when the value actually
        // differs.
        set { if (_fixed is null && Set(ref _location, value)) Attempt(Reload); }
    }
}
