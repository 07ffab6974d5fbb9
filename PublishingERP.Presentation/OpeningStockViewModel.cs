using System.Collections.ObjectModel;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One row of the opening-balance proof, ready to display.</summary>
/// <param name="Account">The account, with its name when it has one.</param>
/// <param name="InEntry">What the opening entry puts on the account's ledger; empty when it puts nothing.</param>
/// <param name="InLines">What the quantities and prices add up to; empty when they value nothing.</param>
/// <param name="Difference">Zero when the two agree; otherwise how far out and in which direction.</param>
/// <param name="Matches">Whether the two agree, which decides the words and the colour.</param>
public sealed record OpeningStockCheckRow(
    string Account,
    string InEntry,
    string InLines,
    string Difference,
    bool Matches);

/// <summary>The rows of an opening balance: one for each item in each location, and what they are worth.</summary>
/// <remarks>
/// The proof beside them reads the opening entry through the accounts it puts money on and says whether it
/// has brought the same value in as the rows add up to.
/// </remarks>
public sealed class OpeningStockViewModel : PageViewModel
{
    /// <summary>
    /// The session every lookup, check and posting goes through; the screen holds no stock figures
    /// of its own.
    /// </summary>
    private readonly ErpSession _s;
    private bool _canPost;

    private string _state = "";
    private IReadOnlyList<OpeningStockCheckRow> _checks = [];
    private readonly string _folder;
    /// <summary>
    /// Set only while an import refills the rows, so each added row does not rerun the whole proof.
    /// </summary>
    private bool _bulk;

    public OpeningStockViewModel(ErpSession session, string folder = "")
    {
        _s = session;
        _folder = folder;
        // Only active items are offered, in ordinal id order so the list does not shift with
        // culture.
        Items =
            [.. session.Kernel.Inventory.Items.Where(i => i.IsActive)
                              .OrderBy(i => i.Id, StringComparer.Ordinal)
                              .Select(i => new Choice<string>(i.Id, i.Id + " — " + Names.Of(i)))];
        // Locations are grouped by kind first, then by id within each kind.
        Locations =
            [.. session.Kernel.Inventory.Locations.OrderBy(l => l.Kind).ThenBy(l => l.Id, StringComparer.Ordinal)
                                                  .Select(l => new Choice<string>(l.Id, l.Id + " — " + Names.Of(l)))];
        AddLine = new RelayCommand(() => Add());
        Save = new RelayCommand(() => Attempt(Post));
        SaveTemplate = new RelayCommand(() => Attempt(() =>
        {
            // With no picker, the template goes to the configured folder, or to the temp folder
            // when that is empty; only a picker can cancel.
            var path = PickSavePath is { } pick
                ? pick(OpeningStockImport.FileName)
                : System.IO.Path.Combine(_folder.Length > 0 ? _folder : System.IO.Path.GetTempPath(), OpeningStockImport.FileName);
            if (path is null)
            {
                return;
            }

            WriteTemplate(path);
            OpenFile?.Invoke(path);
        }));
        ImportFile = new RelayCommand(() => Attempt(() =>
        {
            var path = PickFile?.Invoke();
            if (path is null)
            {
                return;
            }

            Import(path);
        }));
        // The screen always opens with one blank row and with the proof already read.
        Add();
        Refresh();
    }

    public ObservableCollection<OpeningStockLineView> Lines { get; } = [];

    public IReadOnlyList<Choice<string>> Items { get; }

    /// <summary>The places stock is kept.</summary>
    public IReadOnlyList<Choice<string>> Locations { get; }

    public RelayCommand AddLine { get; }
    public RelayCommand Save { get; }
    public RelayCommand SaveTemplate { get; }
    public RelayCommand ImportFile { get; }
    public string Hint => Texts.Get("OpeningStock.Hint");

    /// <summary>Where the file should go; <see langword="null"/> means the caller cancelled.</summary>
    public Func<string, string?>? PickSavePath { get; set; }

    /// <summary>The file to read; <see langword="null"/> means the caller cancelled.</summary>
    public Func<string?>? PickFile { get; set; }

    /// <summary>Shows a file to the person who asked for it.</summary>
    public Action<string>? OpenFile { get; set; }

    /// <summary>The file the template was last written to, or <see langword="null"/> when none was.</summary>
    public string? LastTemplate { get; private set; }

    /// <summary>A line of status: no opening entry, entered against the opening entry, posted and when.</summary>
    public string StateText { get => _state; private set => Set(ref _state, value); }

    public bool CanPost { get => _canPost; private set => Set(ref _canPost, value); }

    /// <summary>What each account will carry, set against what the rows say.</summary>
    public IReadOnlyList<OpeningStockCheckRow> Checks
    {
        get => _checks;
        private set => Set(ref _checks, value);
    }

    public OpeningStockLineView Add()
    {
        // A new row starts on the default warehouse chosen from warehouse locations only; it stays
        // unset when there are none.
        var line = new OpeningStockLineView(this)
        {
            LocationId = VoucherText.DefaultWarehouse(
                [.. Locations.Where(l => _s.Kernel.Inventory.Location(l.Value).Kind == LocationKind.Own)])?.Value,
        };
        Lines.Add(line);
        line.Renumber();
        return line;
    }

    internal void RemoveLine(OpeningStockLineView line)
    {
        // The last row is never removed, so there is always a row to type into.
        if (Lines.Count <= 1)
        {
            return;
        }

        Lines.Remove(line);
        // Removing a row shifts the ones after it, so every row is renumbered, not just those
        // below.
        foreach (var l in Lines)
        {
            l.Renumber();
        }

        Recalculate();
    }

    /// <summary>
    /// Zero shows as a bare "0" rather than with the currency's decimals.
    /// </summary>
    private string Money(decimal v) => v == 0 ? "0" : Display.Money(v, _s.Currency.Decimals);

    private void Refresh()
    {
        var entry = _s.OpeningStock.OpeningEntry;
        var posted = _s.OpeningStock.Posted();
        StateText = posted is not null ? Texts.Format("OpeningStock.Done", Display.Isolate(posted.Number ?? ""), Display.Date(posted.Date))
            : entry is null ? Texts.Get("OpeningStock.NoOpening")
            : Texts.Format("OpeningStock.Against", Display.Isolate(entry.Number ?? ""), Display.Date(entry.Date));
        // Posting is allowed only once: there must be an opening entry to post against and nothing
        // posted yet.
        CanPost = posted is null && entry is not null;
        Recalculate();
    }

    /// <summary>Re-reads the opening entry and sets each account's two amounts against each other. Harmless to call often.</summary>
    internal void Recalculate()
    {
        // Skipped during an import; the import runs it once when all rows are in.
        if (_bulk)
        {
            return;
        }

        IReadOnlyList<OpeningStockCheck> checks;
        try
        {
            // Rows that do not yet parse drop out here, so the proof covers only complete rows.
            checks = _s.OpeningStock.Check(Lines.Select(l => l.Parsed).OfType<OpeningStockLine>().ToList());
        }
        catch (DomainException)
        {
            // Something is not yet an amount; the proof simply does not read until it is, and the save button
            // is what tells them why.
            checks = _s.OpeningStock.Check([]);
        }

        Checks =
        [
            .. checks.Select(c => new OpeningStockCheckRow(
                c.AccountCode + " — " + Names.Account(_s, c.AccountCode, c.AccountName), Money(c.InOpeningEntry),
                Money(c.InLines), c.Matches ? Texts.Get("OpeningStock.Matches")
                                            : VoucherText.Delta(c.InLines - c.InOpeningEntry, _s.Currency.Decimals, "Delta.Over", "Delta.Short"), c.Matches)),
        ];
    }

    /// <summary>Writes the blank opening file and remembers where it went.</summary>
    public void WriteTemplate(string path)
    {
        OpeningStockImport.WriteTemplate(_s, path);
        LastTemplate = path;
        Info = Texts.Format("OpeningStock.Xlsx.Saved", Display.Isolate(path));
    }

    /// <summary>Reads the opening file and fills in the rows it holds. Often large, so the proof waits.</summary>
    public void Import(string path)
    {
        // The file is read before the rows are cleared, so a file that fails to read leaves the
        // existing rows alone.
        var rows = OpeningStockImport.Read(_s, path);
        _bulk = true;
        try
        {
            Lines.Clear();
            foreach (var r in rows)
            {
                var line = new OpeningStockLineView(this)
                {
                    ItemId = r.ItemId,
                    LocationId = r.LocationId,
                    QuantityText = r.Quantity.ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture),
                    ValueText = r.Value.ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture),
                };
                Lines.Add(line);
            }

            foreach (var l in Lines)
            {
                l.Renumber();
            }
        }
        finally
        {
            // Reset in finally, so a failure part-way through does not leave the proof switched
            // off for good.
            _bulk = false;
        }

        Recalculate();
        // The message is worded by whether every account agreed after the import.
        Info = Texts.Format(Checks.All(c => c.Matches) ? "OpeningStock.Xlsx.ImportedMatching" : "OpeningStock.Xlsx.Imported", rows.Count,
            Display.Isolate(System.IO.Path.GetFileName(path)));
    }

    private void Post()
    {
        var lines = new List<OpeningStockLine>();
        // Empty rows are skipped; any other row that does not parse stops the whole posting,
        // naming its line number.
        foreach (var l in Lines.Where(x => !x.IsEmpty))
        {
            lines.Add(l.Parsed ?? throw new DomainException(Texts.Format("OpeningStock.LineInvalid", l.LineNo)));
        }

        var posted = SessionCommands.Do(_s, _s.OpeningStock.Post, lines);
        // The rows are cleared only after posting succeeds; a failed post throws first and keeps
        // what was entered.
        Lines.Clear();
        Add();
        Refresh();
        Info = Texts.Format("OpeningStock.Posted", Display.Isolate(posted.Number ?? ""), lines.Count, Money(lines.Sum(x => x.Value)));
    }
}
