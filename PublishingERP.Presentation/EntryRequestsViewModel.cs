/*
 * Presents the pending edit and cancel requests from the session's kernel as display rows and lets
 * a supervisor approve or reject the selected one. Reload rebuilds the rows in ascending Id order.
 * For each request it looks up the journal entry to get the date, description and debit total,
 * then restores the selection by Id. Both commands run through Attempt. Each fails with a
 * DomainException when nothing is selected; otherwise it passes the request Id to the session's
 * voucher operations, reloads, raises Changed and sets an Info message naming the entry number.
 */
using System.Globalization;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// The Edit/Cancel queue: pending requests awaiting a supervisor. Approve applies the request;
/// Reject sends it back with the reason given.
/// </summary>
public sealed class EntryRequestsViewModel : PageViewModel, IRefreshable
{
    private readonly ErpSession _s;
    private IReadOnlyList<EntryRequestRow> _rows = Array.Empty<EntryRequestRow>();
    private EntryRequestRow? _selected;
    private string _rejectReason = "";
    private string _summary = "";

    public EntryRequestsViewModel(ErpSession session)
    {
        _s = session;
        Approve = new RelayCommand(() => Attempt(DoApprove));
        Reject = new RelayCommand(() => Attempt(DoReject));
        // Rows and Summary are filled at construction, so the page shows the queue without an
        // explicit refresh.
        Reload();
    }

    public void Reload()
    {
        int digits = _s.Currency.Decimals;
        Rows = _s.Kernel.EntryRequests.Pending.OrderBy(r => r.Id).Select(r =>
        {
            JournalEntry entry = _s.Kernel.Ledger.Get(r.EntryNumber);
            return new EntryRequestRow(
                Id: r.Id,
                Entry: r.EntryNumber,
                Date: Display.Date(entry.Date),
                Description: DataText.Of(entry.Description),
                Amount: Display.Money(entry.TotalDebit, digits),
                Kind: Texts.Get(r.Kind == EntryRequestKind.Cancel ? "EntryRequests.Kind.Cancel" : "EntryRequests.Kind.Edit"),
                RequestedBy: r.Requested.UserId,
                RequestedAt: Display.Isolate(r.Requested.AtUtc.ToLocalTime().ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture)),
                Reason: r.Reason);
        }).ToList();
        // Keeps the same request selected across a reload while it is still pending; otherwise it
        // falls back to the first row, or to null when the queue is empty.
        Selected = Rows.FirstOrDefault(r => r.Id == _selected?.Id) ?? Rows.FirstOrDefault();
        Summary = Rows.Count == 0 ? Texts.Get("EntryRequests.None") : Texts.Format("EntryRequests.Count", Rows.Count);
    }

    public IReadOnlyList<EntryRequestRow> Rows { get => _rows; private set => Set(ref _rows, value); }

    public EntryRequestRow? Selected { get => _selected; set => Set(ref _selected, value); }

    public string RejectReason { get => _rejectReason; set => Set(ref _rejectReason, value ?? ""); }

    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    public RelayCommand Approve { get; }

    public RelayCommand Reject { get; }

    public Action? Changed { get; set; }

    private void DoApprove()
    {
        EntryRequestRow row = Selected ?? throw new DomainException(Texts.Get("EntryRequests.Choose"));
        SessionCommands.Do(_s, _s.Vouchers.ApproveEntryRequest, row.Id);
        Reload();
        Changed?.Invoke();
        // row was captured before Reload, so the message can still name the entry after the
        // request has left the queue.
        Info = Texts.Format("EntryRequests.Approved", Display.Isolate(row.Entry.ToString(CultureInfo.InvariantCulture)));
    }

    private void DoReject()
    {
        EntryRequestRow row = Selected ?? throw new DomainException(Texts.Get("EntryRequests.Choose"));
        SessionCommands.Do(_s, _s.Vouchers.RejectEntryRequest, row.Id, RejectReason);
        // The reason box is cleared only after the rejection call returns; if that call throws,
        // the typed reason stays for another attempt.
        RejectReason = "";
        Reload();
        Changed?.Invoke();
        Info = Texts.Format("EntryRequests.Rejected", Display.Isolate(row.Entry.ToString(CultureInfo.InvariantCulture)));
    }
}
