/*
 * Lists the issue notes that have gone out, optionally for one warehouse, and lets the user print
 * the selected one. Load turns each note into a display row, joining it to the first referenced
 * document the kernel can find to fill in the order number and party, then filters the rows by the
 * search text. Load runs once on construction and again on every change to SearchText. Summary is
 * derived from Rows, so Load raises it by hand.
 */
namespace PublishingERP.Presentation;

using Application;
using Domain;

/// <summary>
/// One issue note for the list.
/// </summary>
public sealed record IssueNoteView(
    string IssueId,
    string Number,
    string Date,
    string Source,
    string Party,
    string Parcels,
    string Copies);

/// <summary>The issues that have gone out of the store, newest first.</summary>
public sealed class WhIssueNotesViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private readonly string? _warehouse;

    public WhIssueNotesViewModel(ErpSession s, string? warehouse = null)
    {
        _s = s;
        _warehouse = warehouse;
        // The selection is read when the command runs, not when it is built; with no row selected
        // it sets Error and prints nothing.
        PrintNote = new RelayCommand(() =>
        {
            if (_selected is null) { Error = Texts.Get("Print.ChooseRow"); return; }
            this.PrintDocument(
                _s,
                () => PrintBuilder.IssueNote(_s, _selected.IssueId),
                open: false);
        });
        Attempt(Load);
    }

    /// <summary>Prints the issue note selected above.</summary>
    public RelayCommand PrintNote { get; }

    private string _search = "";

    private IReadOnlyList<IssueNoteView> _rows = Array.Empty<IssueNoteView>();

    /// <summary>Every issue note for the list, newest first.</summary>
    public IReadOnlyList<IssueNoteView> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    private IssueNoteView? _selected;

    /// <summary>The issue note currently selected in the grid.</summary>
    public IssueNoteView? Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    /// <summary>Narrows the issue notes to those whose number, order or party match.</summary>
    public string SearchText
    {
        get => _search;
        set { if (Set(ref _search, value ?? "")) Attempt(Load); }
    }

    /// <summary>"<see cref="Rows"/> issue notes."</summary>
    public string Summary => Texts.Format("WhIssue.Log.Summary", Rows.Count);

    internal void Load()
    {
        // Search text is normalised the same way as the displayed values, and an empty query keeps
        // every row.
        var q = Display.Western(_search).Trim();
        // Descending on a nullable time puts notes with no posting time last; notes with equal
        // times fall back to number, compared ordinally.
        Rows = _s.Warehouse.Issued(_warehouse)
            .OrderByDescending(d => d.Posted?.AtUtc)
            .ThenByDescending(d => d.Number, StringComparer.Ordinal)
            .Select(d =>
            {
                // Uses the first reference that resolves to a document; if none does, Source and
                // Party stay empty.
                var order = d.References.Select(r => _s.Kernel.Documents.Find(r)).FirstOrDefault(x => x is not null);
                return new IssueNoteView(
                    IssueId: d.Id,
                    Number: d.Number ?? "",
                    Date: Display.Date(IssueText.DeliveredOn(d)),
                    Source: order?.Number ?? "",
                    Party: order is null ? "" : IssueText.Party(_s, order),
                    Parcels: WarehouseOperations.ShippingOf(d).Parcels.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Copies: Display.AsQuantity(d.Lines.Sum(l => l.Quantity)));
            })
            .Where(r => q.Length == 0
                        || r.Number.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || r.Source.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || r.Party.Contains(q, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Summary has no setter, so it must be raised here to refresh after Rows changes.
        Raise(nameof(Summary));
    }
}
