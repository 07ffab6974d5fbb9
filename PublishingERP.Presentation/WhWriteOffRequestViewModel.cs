/*
 * Lets a worker scan items into lines, add a reason and submit a write-off request for one
 * warehouse. After submitting, the screen reloads the list of pending requests. Lines and quantity
 * checks come from ScanLinesViewModel.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>طلب إعدام أصناف من المخزن بالمسح، مع سببه، وقائمة الطلبات المعلقة.</summary>
public sealed class WhWriteOffRequestViewModel : ScanLinesViewModel
{
    private string _reason = "";

    public IReadOnlyList<WriteOffRequestView> Pending { get; private set; } = [];

    public WhWriteOffRequestViewModel(ErpSession s, string? warehouse = null) : base(s, warehouse)
    {
        // With no fixed warehouse, the screen preselects "WH-DAMAGED" when that location is among
        // the choices; otherwise the base default stands.
        if (warehouse is null && Warehouses.Any(w => w.Value == "WH-DAMAGED")) LocationId = "WH-DAMAGED";
        Submit = new RelayCommand(() => Attempt(DoSubmit));
        Attempt(LoadPending);
    }

    public RelayCommand Submit { get; }

    public string Hint => Texts.Get("WhWor.Hint");

    public string Reason { get => _reason; set => Set(ref _reason, value ?? ""); }

    private void LoadPending()
    {
        // The pending list is filtered by location only when the location is fixed; otherwise it
        // shows every pending request.
        Pending = WriteOffRequestView.All(S, IsLocationFixed ? LocationId : null);
        Raise(nameof(Pending));
    }

    private void DoSubmit()
    {
        var store = LocationId ?? throw new DomainException(Texts.Get("Pub.WarehouseRequired"));
        var lines = Quantities().Select(q => new WriteOffRequestLine(q.ItemId, q.Quantity)).ToList();
        // The request is dated on the session's current day. Lines and reason are cleared only
        // after the command succeeds.
        SessionCommands.Do(S, S.Warehouse.RequestWriteOff, store, S.Today, lines, Reason);
        Lines.Clear();
        Reason = "";
        LoadPending();
        Info = Texts.Get("WhWor.Submitted");
    }
}
