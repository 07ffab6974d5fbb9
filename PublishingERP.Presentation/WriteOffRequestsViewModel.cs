/*
 * Shows the open write-off requests as a selectable queue and lets the officer post or reject the
 * selected one. Rows come from the session's warehouse service, with item names joined by an
 * Arabic comma and quantities summed into one copies figure. Both commands run through Attempt and
 * act on Selected. They then reload the whole list and set Info to a result message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PublishingERP.Application;

namespace PublishingERP.Presentation;

/// <summary>One row of the warehouse officer's queue.</summary>
public sealed record WriteOffRequestView(
    string RequestId,
    string Date,
    string Location,
    string Items,
    string Copies,
    string Reason,
    string By)
{
    /// <summary>Every open write-off request, or those at one location when one is given.</summary>
    internal static IReadOnlyList<WriteOffRequestView> All(ErpSession s, string? location)
        => s.Warehouse.WriteOffRequests(location)
            .Select(d => new WriteOffRequestView(
                d.Id,
                Display.Date(d.Date),
                Names.Location(s, d.LocationId ?? ""),
                string.Join("، ", d.Lines.Select(l =>
                    s.Kernel.Inventory.FindItem(l.ItemId) is { } item ? Names.Of(item) : l.ItemId)),
                Display.AsQuantity(d.Lines.Sum(l => l.Quantity)),
                WarehouseOperations.ReasonOf(d),
                d.Created.UserId))
            .ToList();
}

/// <summary>
/// «طلبات الإتلاف» — the warehouse officer's queue of write-off requests.
/// <b>approve</b> posts the one the grid holds, <b>reject</b> refuses it.
/// </summary>
public sealed class WriteOffRequestsViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private WriteOffRequestView? _selected;
    /// <summary>
    /// Kept as text and parsed by VoucherText.Date only when a request is posted; it starts as the
    /// session's today.
    /// </summary>
    private string _date;

    /// <summary>Date of the voucher an approval posts.</summary>
    public string DateText { get => _date; set => Set(ref _date, value ?? ""); }

    public IReadOnlyList<WriteOffRequestView> Rows { get; private set; } = Array.Empty<WriteOffRequestView>();
    public WriteOffRequestView? Selected { get => _selected; set => Set(ref _selected, value); }

    public string Hint => Texts.Get("WorList.Hint");
    public string Summary { get; private set; } = "";

    public WriteOffRequestsViewModel(ErpSession s)
    {
        _s = s;
        _date = Display.Date(s.Today);
        PostSelected = new RelayCommand(() => Attempt(DoPost));
        RejectSelected = new RelayCommand(() => Attempt(DoReject));
        Attempt(Load);
    }

    public RelayCommand PostSelected { get; }
    public RelayCommand RejectSelected { get; }

    private void Load()
    {
        // Always loads every location, since a null location applies no location filter.
        Rows = WriteOffRequestView.All(_s, null);
        Summary = Texts.Format("WorList.Summary", Rows.Count);
        Raise(nameof(Rows)); Raise(nameof(Summary));
    }

    private void DoPost()
    {
        // With nothing selected, a DomainException stops the command before anything is posted.
        var view = Selected ?? throw new PublishingERP.Domain.DomainException(Texts.Get("Print.ChooseRow"));
        // The request document returned here supplies the Id that links it to the vouchers the
        // posting produced.
        var request = SessionCommands.Do(_s, _s.Operations.PostWriteOffRequest, view.RequestId, VoucherText.Date(DateText));
        Load();
        // Adjustment vouchers (type ADJ) whose references contain the request id, matched
        // ordinally, are listed by number in the message; several are joined with an Arabic comma.
        var vouchers = _s.Kernel.Documents.All.Where(d =>
            d.Type.Code == "ADJ" && d.References.Contains(request.Id, StringComparer.Ordinal));
        Info = Texts.Format("WorList.Posted", string.Join("، ", vouchers.Select(d => Display.Isolate(d.Number))));
    }

    private void DoReject()
    {
        var view = Selected ?? throw new PublishingERP.Domain.DomainException(Texts.Get("Print.ChooseRow"));
        // Rejection produces no voucher, so only the list reload and a fixed message follow.
        SessionCommands.Do(_s, _s.Warehouse.RejectWriteOff, view.RequestId);
        Load();
        Info = Texts.Get("WorList.Rejected");
    }

}
