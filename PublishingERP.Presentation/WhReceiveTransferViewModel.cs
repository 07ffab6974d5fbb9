/*
 * Lists dispatches in transit toward a warehouse, or toward any when none is given, and posts a
 * receipt for the selected one on the typed date. After posting, the list reloads and the info
 * message names both the dispatch and the receipt.
 */
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>A dispatch waiting at its destination, with the one button that settles it.</summary>
public sealed class WhReceiveTransferViewModel : PageViewModel
{
    readonly ErpSession _s;
    readonly string? _warehouse;

    public WhReceiveTransferViewModel(ErpSession s, string? warehouse = null)
    {
        _s = s; _warehouse = warehouse; _date = Display.Date(s.Today);
        Receive = new RelayCommand(() => Attempt(DoReceive));
        Attempt(Load);
    }

    public IReadOnlyList<InTransitView> Rows { get; private set; } = Array.Empty<InTransitView>();
    public string Summary { get; private set; } = "";
    public RelayCommand Receive { get; }
    public string Hint => Texts.Get("WhTrn.Receive.Hint");

    public InTransitView? Selected { get => _selected; set => Set(ref _selected, value); } InTransitView? _selected;
    public string DateText { get => _date; set => Set(ref _date, value ?? ""); } string _date = "";

    private void Load()
    {
        Rows = TransitRows.Of(_s, _warehouse);
        Summary = Texts.Format("WhTrn.InTransit.Summary", Rows.Count);
        Raise(nameof(Rows)); Raise(nameof(Summary));
    }

    private void DoReceive()
    {
        // The selection is copied first so the message still has the dispatch number after Load
        // rebuilds the rows.
        var selected = _selected;
        if (selected is null) throw new DomainException(Texts.Get("Print.ChooseRow"));
        var receipt = SessionCommands.Do(_s, _s.Warehouse.ReceiveTransfer, selected.DispatchId, VoucherText.Date(DateText));
        Load();
        Info = Texts.Format("WhTrn.Received",
            Display.Isolate(selected.Number), Display.Isolate(receipt.Number));
    }
}
