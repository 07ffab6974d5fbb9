/*
 * Lists the returns waiting for inspection at one warehouse, or at all when none is given, and
 * hands the selected one to the inspection screen through the OpenInspect callback that the host
 * sets. Refresh reruns Load, which replaces Rows and Summary.
 */
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>A return waiting at its warehouse to be inspected.</summary>
public sealed record PendingReturnView(
    string ReturnId, string Number, string Kind, string Date, string Party, string Location, string Copies);

public sealed class WhPendingReturnsViewModel : PageViewModel
{
    readonly ErpSession _s;
    readonly string? _warehouse;

    public WhPendingReturnsViewModel(ErpSession s, string? warehouse = null)
    {
        _s = s; _warehouse = warehouse;
        InspectSelected = new RelayCommand(() =>
        {
            // With no row selected the page shows an error instead of calling back; if OpenInspect
            // is unset, the command does nothing.
            if (_selected is null) { Error = Texts.Get("Print.ChooseRow"); return; }
            OpenInspect?.Invoke(_selected.ReturnId);
        });
        Refresh = new RelayCommand(() => Attempt(Load));
        Attempt(Load);
    }

    /// <summary>Open this return straight in the inspection screen it is waiting for.</summary>
    public Action<string>? OpenInspect { get; set; }

    public IReadOnlyList<PendingReturnView> Rows { get; private set; } = Array.Empty<PendingReturnView>();
    public string Summary { get; private set; } = "";
    public RelayCommand InspectSelected { get; }
    public RelayCommand Refresh { get; }
    public string Hint => Texts.Get("WhRet.Pending.Hint");

    public PendingReturnView? Selected { get => _selected; set => Set(ref _selected, value); } PendingReturnView? _selected;

    private void Load()
    {
        Rows = _s.Warehouse.PendingReturns(_warehouse).Select(r => new PendingReturnView(
            r.Source.Id, r.Source.Number ?? "", DataText.Of(r.Source.Type.Name), Display.Date(r.Source.Date),
            ReceiptText.Party(_s, r.Source), Names.Location(_s, r.LocationId), Display.AsQuantity(r.Copies))).ToList();
        Summary = Texts.Format("WhRet.Pending.Summary", Rows.Count);
        // Rows and Summary have plain private setters, so these explicit notifications are what
        // bring a reloaded list to the view.
        Raise(nameof(Rows)); Raise(nameof(Summary));
    }
}
