using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One line of a selected journal entry.</summary>
public sealed record JournalLineView(int LineNo, string Code, string Account,
    string Debit, string Credit, string Description, string Party = "");

/// <remarks>
/// Hiding cancelled entries is a display filter, not a ledger operation.
/// It defaults to showing everything.
/// </remarks>
public sealed class JournalViewModel : PageViewModel, IRefreshable
{
    private readonly ErpSession _session;
    private JournalRowView? _selected;
    private bool _hideCancelled;

    public JournalViewModel(ErpSession session)
    {
        _session = session;
        OpenSelected = new RelayCommand(() =>
        {
            if (Selected is { } entry) OpenEntry?.Invoke(entry.Number);
        });
        Reload();
    }

    /// <inheritdoc/>
    public void Reload()
    {
        int decimals = _session.Currency.Decimals;
        EntryRequestBook requests = _session.Kernel.EntryRequests;
        // When the filter is off, every entry is kept; when it is on, only entries that are not
        // cancelled are kept.
        Rows = _session.Queries.Journal().Where(e => !_hideCancelled || !e.IsCancelled)
            .Select(e => new JournalRowView(
                e.Number, Display.Date(e.Date), e.DocumentNumber ?? "", DataText.Of(e.Description),
                Display.Money(e.Total, decimals), e.PostedBy,
                e.IsCancelled ? Texts.Get("Journal.Cancelled")
                    : requests.PendingFor(e.Number) is not null
                        ? Texts.Get("Journal.PendingRequest")
                        : e.ReversedBy is { } reversedBy
                            ? Texts.Format("Journal.Reversed", reversedBy)
                        : e.ReversalOf is { } original
                            ? Texts.Format("Journal.ReversalOf", original)
                        : e.Revision > 0 ? Texts.Format("Journal.Edited", e.Revision)
                        : Texts.Get("Status.Posted")))
            .ToList();
        // A null Info lets the page's ordinary note show again.
        Info = Rows.Count == 0 ? Texts.Get("Journal.Empty") : null;
        // The selection survives a reload.
        if (_selected is { } was)
            Selected = Rows.FirstOrDefault(r => r.Number == was.Number);
    }

    public IReadOnlyList<JournalRowView> Rows
    {
        get => _rows;
        private set { Set(ref _rows, value); }
    }

    /// <summary>Hides cancelled entries from the list. A display filter only.</summary>
    public bool HideCancelled
    {
        get => _hideCancelled;
        // The list is reloaded only when the value actually changes.
        set { if (Set(ref _hideCancelled, value)) Reload(); }
    }
    private IReadOnlyList<JournalRowView> _rows = [];

    /// <summary>Opens the entry under the highlight in the entry editor.</summary>
    public RelayCommand OpenSelected { get; }

    /// <summary>Invoked to open an entry, whichever row was chosen and however.</summary>
    public Action<long>? OpenEntry { get; set; }

    /// <summary>
    /// The highlighted row. Choosing one loads its lines.
    /// </summary>
    public JournalRowView? Selected
    {
        get => _selected;
        set
        {
            // Choosing the same row again does not reload its lines.
            if (!Set(ref _selected, value)) return;
            // Clearing the selection keeps the previous entry's lines on screen.
            if (value is null) return;
            int decimals = _session.Currency.Decimals;
            Lines = _session.Queries.Lines(value.Number)
                .Select(l => new JournalLineView(l.LineNo, l.AccountCode,
                    Names.Account(_session, l.AccountCode, l.AccountName),
                    Display.Money(l.Debit, decimals), Display.Money(l.Credit, decimals),
                    DataText.Of(l.Description), Names.Party(_session, l.PartyCode)))
                .ToList();
            LinesTitle = Texts.Format("Journal.Lines", value.Number);
        }
    }

    /// <summary>The highlighted entry's lines.</summary>
    public IReadOnlyList<JournalLineView> Lines
    {
        get => _lines;
        private set => Set(ref _lines, value);
    }
    private IReadOnlyList<JournalLineView> _lines = [];

    /// <summary>Heads the lines table, naming the highlighted entry.</summary>
    public string LinesTitle
    {
        get => _linesTitle;
        private set => Set(ref _linesTitle, value);
    }
    /// <summary>
    /// Until an entry is chosen, the title prompts the user to pick one.
    /// </summary>
    private string _linesTitle = Texts.Get("Journal.Pick");
}
