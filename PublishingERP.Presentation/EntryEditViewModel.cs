/*
 * Opens one posted journal entry, decides from its origin, cancellation state, pending requests
 * and the user's permission whether it may be changed, and builds its title, notices and revision
 * history. Saving (Post) and cancelling (Cancel) take effect at once for an administrator and
 * close the page. For anyone else they file a request and mark the page as sent, which ends
 * editing for the rest of its life. History describes each revision either as a cancellation or as
 * a position-by-position comparison of its earlier lines with the lines that followed them.
 */
using System.Globalization;

using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One change made to a posted entry, as read by the people who must approve one.</summary>
public sealed record EntryRevisionView(string When, string By, string Change, string Reason);

/// <summary>
/// The journal entry a transaction produced, open for editing.
///
/// <para>The form is the ordinary one, filled with the entry as it stands.</para>
///
/// <para>An administrator's saving applies at once. Anyone else's becomes a request a
/// supervisor must confirm or reject; until then the entry cannot be edited again, because
/// two pending changes to the same entry could not both be correct.</para>
/// </summary>
public sealed class EntryEditViewModel : JournalLinesViewModel
{
    private readonly long _number;
    /// <summary>
    /// Set once a request has been filed and never reset, so a page can file at most one request.
    /// </summary>
    private bool _sent;
    private string _reason = "";
    private string _notice = "";

    public EntryEditViewModel(ErpSession session, long number) : base(session)
    {
        _number = number;

        var entry = session.Kernel.Ledger.Get(number);
        var origin = session.Vouchers.OriginOf(number);
        var pending = session.Kernel.EntryRequests.PendingFor(number);

        IsAdmin = session.CurrentUser?.IsAdmin ?? false;
        IsVoucher = origin.Kind == EntryOriginKind.Voucher;
        IsDocument = origin.Kind == EntryOriginKind.Document;
        IsCancelled = entry.IsCancelled;

        // Only entries from vouchers qualify, and only when not cancelled, with no pending
        // request, for a user allowed to post entries.
        CanEdit = IsVoucher && !entry.IsCancelled && pending is null
                  && session.Can(Permission.JournalEntriesPost);

        // The title names the source document's type when the entry has one, or the system source
        // otherwise.
        Title = Texts.Format("Entry.Title", Display.Isolate(number.ToString(CultureInfo.InvariantCulture)),
            origin.DocumentId is { } did ? DataText.Of(session.Kernel.Documents.Get(did).Type.Name)
                                         : Texts.Get("Entry.SystemSource"));
        Meta = Texts.Format("Entry.Meta", Display.Isolate(Display.Date(entry.Date)), entry.Posted.UserId);
        DocumentNotice = IsDocument
            ? Texts.Format("Entry.FromDocument", Display.Isolate(origin.DocumentNumber ?? ""))
            : origin.Kind == EntryOriginKind.System ? Texts.Get("Entry.FromSystem") : "";

        // A cancelled entry shows only the cancelled status, even if a request is also pending.
        Status = entry.IsCancelled ? Texts.Get("Entry.IsCancelled")
            : pending is { } p ? Texts.Format("Entry.HasPending", p.Requested.UserId) : "";

        DocumentId = origin.DocumentId;
        // Only these three document types have a page to open; any other leaves DocumentPage null,
        // so CanOpenDocument is false.
        DocumentPage = origin.DocumentType switch
        {
            "SINV" => "invoices",
            "PURI" => "purchases",
            "EXP" => "expenses",
            _ => null,
        };

        // Only a posted, unreversed sales invoice is the sales tax document, so only it has one.
        CanReturn = origin.DocumentType == "SINV" && !entry.IsReversed;

        // Read-only entries get no hint; editable ones get the admin or the request wording.
        Hint = !CanEdit ? "" : IsAdmin ? Texts.Get("Entry.HintAdmin") : Texts.Get("Entry.HintRequest");

        Show(entry);

        // Revisions are listed in the reverse of the order RevisionsOf returns them. Each change
        // compares the lines a revision replaced with those replaced by the next revision, or with
        // the current lines for the latest.
        History = session.Kernel.Ledger.RevisionsOf(number)
            .Reverse()
            .Select(r => new EntryRevisionView(
                Display.Isolate(r.By.AtUtc.ToLocalTime().ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture)),
                r.RequestedBy is { } who ? Texts.Format("Entry.ByApproval", r.By.UserId, who) : r.By.UserId,
                r.Kind == EntryRevisionKind.Cancel ? Texts.Get("Entry.Change.Cancel")
                    : Change(r.PreviousLines, Next(r)),
                r.Reason))
            .ToList();

        CancelEntry = new RelayCommand(() => Attempt(Cancel));
        Close = new RelayCommand(() => Closed?.Invoke());
        OpenDocument = new RelayCommand(() => { if (DocumentPage is { } p) { OpenPage?.Invoke(p); } });
        SalesReturn = new RelayCommand(() => { if (DocumentId is { } id) { OpenPage?.Invoke("salesreturn:" + id); } });
    }

    /// <summary>What a change to this revision made the entry become.</summary>
    private IReadOnlyList<JournalLine> Next(JournalRevision r)
        => _s.Kernel.Ledger.RevisionsOf(r.EntryNumber)
                  .FirstOrDefault(x => x.Revision == r.Revision + 1)?.PreviousLines
           ?? _s.Kernel.Ledger.Get(r.EntryNumber).Lines;

    /// <summary>What a single line is, for comparison.</summary>
    private static (string Account, Side Side, decimal Amount, string Party) Key(JournalLine l)
        => (l.AccountCode, l.Side, l.Amount.Amount, l.PartyCode);

    /// <summary>
    /// The change between two ways of writing the same entry, line by line.
    /// </summary>
    private string Change(IReadOnlyList<JournalLine> before, IReadOnlyList<JournalLine> after)
    {
        // Lines are compared by position, not matched by content.
        var dec = _s.Currency.Decimals;
        string Line(JournalLine l) => Texts.Format(
            l.Side == Side.Debit ? "Entry.Line.Debit" : "Entry.Line.Credit",
            Display.Isolate(l.AccountCode), Display.Money(l.Amount.Amount, dec));

        var changes = new List<string>();
        for (var i = 0; i < Math.Max(before.Count, after.Count); i++)
        {
            if (i >= after.Count) { changes.Add(Texts.Format("Entry.Change.Removed", i + 1, Line(before[i]))); continue; }
            if (i >= before.Count) { changes.Add(Texts.Format("Entry.Change.Added", i + 1, Line(after[i]))); continue; }

            var (a, b) = (Key(before[i]), Key(after[i]));
            // Only account, side, amount and party are compared; a difference anywhere else yields
            // no line here.
            if (a.Account != b.Account || a.Side != b.Side || a.Amount != b.Amount || a.Party != b.Party)
            {
                changes.Add(Texts.Format("Entry.Change.Line", i + 1, Line(before[i]), Line(after[i])));
            }
        }

        // When no compared field differs, the text under "Entry.Change.Description" is returned
        // instead of an empty list.
        return changes.Count == 0 ? Texts.Get("Entry.Change.Description")
                                  : string.Join(Texts.Get("Entry.Change.Separator"), changes);
    }

    /// <summary>
    /// Saving on this page goes through the Post override below, which calls the edit and request
    /// commands rather than Commit.
    /// </summary>
    protected override (Document, JournalEntry) Commit(JournalVoucher jv)
        => throw new NotSupportedException();

    public string Title { get; }
    public string Meta { get; }
    public string Hint { get; }
    public string Status { get; }
    public bool HasStatus => Status.Length > 0;
    public string DocumentNotice { get; }
    public bool HasDocumentNotice => DocumentNotice.Length > 0;

    public bool IsAdmin { get; }
    public bool IsVoucher { get; }
    public bool IsDocument { get; }
    public bool IsCancelled { get; }
    public bool CanEdit { get; }

    public string? DocumentId { get; }
    public string? DocumentPage { get; }
    public bool CanOpenDocument => DocumentPage is not null;
    public bool CanReturn { get; }
    public IReadOnlyList<EntryRevisionView> History { get; }
    public bool HasHistory => History.Count > 0;

    public string Reason { get => _reason; set => Set(ref _reason, value ?? ""); }

    /// <summary>Whether the entry has gone: applied, or sent for approval.</summary>
    public bool IsSent { get => _sent; private set { if (Set(ref _sent, value)) { Raise(nameof(IsEditing)); } } }
    /// <summary>
    /// False once IsSent is set; IsSent's setter raises a change for this property so the form
    /// locks.
    /// </summary>
    public bool IsEditing => CanEdit && !_sent;

    public string Notice { get => _notice; private set => Set(ref _notice, value); }

    public RelayCommand CancelEntry { get; }
    public RelayCommand Close { get; }
    public RelayCommand OpenDocument { get; }
    public RelayCommand SalesReturn { get; }

    public Action? Closed { get; set; }
    public Action<string>? OpenPage { get; set; }

    protected override void Post()
    {
        // Guarded here as well as in the form, so a save after sending, or on a read-only entry,
        // does nothing.
        if (!IsEditing) { return; }
        var jv = Collect();

        // An administrator's edit applies at once with the given reason, and the page closes.
        if (IsAdmin)
        {
            SessionCommands.Do(_s, _s.Vouchers.EditEntry, _number, jv, Reason);
            Closed?.Invoke();
            return;
        }

        // Anyone else files a request and the page stays open, showing the notice with editing
        // locked.
        SessionCommands.Do(_s, _s.Vouchers.RequestEditEntry, _number, jv, Reason);
        Sent("Entry.EditSent");
    }

    private void Cancel()
    {
        // Cancelling follows the same rule, so it is also unavailable once a request has been
        // sent.
        if (!IsEditing) { return; }

        if (IsAdmin)
        {
            SessionCommands.Do(_s, _s.Vouchers.CancelEntry, _number, Reason);
            Closed?.Invoke();
            return;
        }

        SessionCommands.Do(_s, _s.Vouchers.RequestCancelEntry, _number, Reason);
        Sent("Entry.CancelSent");
    }

    private void Sent(string key)
    {
        // The notice includes the entry number, formatted with the invariant culture.
        Notice = Texts.Format(key, Display.Isolate(_number.ToString(CultureInfo.InvariantCulture)));
        IsSent = true;
    }
}
