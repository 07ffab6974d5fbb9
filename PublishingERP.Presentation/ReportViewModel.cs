using System.Globalization;
using PublishingERP.Application;

namespace PublishingERP.Presentation;

/// <summary>One table column — what it shows, how it is aligned and its weight when printed.</summary>
/// <param name="Header">Column header.</param>
/// <param name="Kind">How cells align and whether they are numbers.</param>
/// <param name="Width">Relative width.</param>
/// <param name="PrintWidth">Width when printed.</param>
public sealed record ReportColumn(string Header, ReportCell Kind = ReportCell.Text, double Width = 0,
    float PrintWidth = 1.5f)
{
    /// <summary>Whether the column is numeric.</summary>
    public bool IsNumber => Kind is ReportCell.Count or ReportCell.Money or ReportCell.Quantity or ReportCell.Percent;

    /// <summary>Whether the column holds Latin text — a party code, a document number — rather
    /// than Arabic.</summary>
    public bool IsLatin => Kind is ReportCell.Text or ReportCell.Code;
}

/// <summary>State and behaviour common to every report page.</summary>
public abstract class ReportViewModel : PageViewModel
{
    protected readonly ErpSession S;
    private readonly string _id;

    /// <summary><paramref name="id"/> names the report's <c>Cmd.&lt;id&gt;</c> title and
    /// <c>Rep.&lt;id&gt;</c> hint.</summary>
    protected ReportViewModel(ErpSession session, string id)
    {
        S = session;
        _id = id;
        // Loading runs through Attempt, so a failure such as a bad number input ends as a message
        // on the page.
        Refresh = new(() => Attempt(Load));
        // Prints the columns, rows and summary from the last load, not from a fresh one, so the
        // paper matches the screen even after unrefreshed filter edits.
        Print = new(() => PrintDocument(S, () => PrintBuilder.Report(S, Title, Filters(), _columns, _rows, _summary)));
        Export = new(() => Attempt(DoExport));
    }

    /// <summary>Sets the inputs and loads at once — the reports opened from another one, where it
    /// is known upfront what to show.</summary>
    protected void Start(string number = "", string? choice = null, string search = "")
    {
        // Fields are set directly rather than through the properties, so the choice and search
        // setters do not each trigger a load before the single load below.
        _number = number;
        _choice = choice;
        _search = search;
        Attempt(Load);
    }

    /// <summary>Page title.</summary>
    public string Title => Texts.Get("Cmd." + _id);

    /// <summary>One-line explanation of the report.</summary>
    public string Hint => Texts.Get("Rep." + _id);

    /// <summary>Whether a date range applies.</summary>
    public virtual bool HasPeriod => false;

    /// <summary>The label of the number input, or <c>null</c> when there is none.</summary>
    public virtual string? NumberLabel => null;

    /// <summary>Whether a number input applies.</summary>
    public bool HasNumber => NumberLabel is not null;

    /// <summary>The label of the dropdown — usually the level of detail. <c>null</c> when none.</summary>
    public virtual string? ChoiceLabel => null;

    /// <summary>The dropdown's values, the first being the default.</summary>
    public virtual IReadOnlyList<Choice<string>> Choices => Array.Empty<Choice<string>>();

    /// <summary>Whether a dropdown applies.</summary>
    public bool HasChoice => ChoiceLabel is not null;

    /// <summary>What is shown in place of the dropdown where the level cannot change; <c>null</c>
    /// where it can.</summary>
    public virtual string? FixedChoiceText => null;

    /// <summary>Whether the level cannot change.</summary>
    public bool HasFixedChoice => FixedChoiceText is not null;

    /// <summary>Whether the level is a choosable dropdown.</summary>
    public bool HasChoiceList => HasChoice && !HasFixedChoice;

    /// <summary>The label of the search box — a party, a location, and the like. <c>null</c> when
    /// the report has none.</summary>
    public virtual string? SearchLabel => null;

    /// <summary>Whether a search box applies.</summary>
    public bool HasSearch => SearchLabel is not null;

    /// <summary>Whether any input applies.</summary>
    public bool HasFilters => HasPeriod || HasNumber || HasChoice || HasSearch;

    /// <summary>Whether a Show button is needed — the number still does, the dropdown does not.</summary>
    public bool NeedsShow => HasPeriod || HasNumber;
    private string? _choice;

    /// <summary>The chosen dropdown value — changing it reloads, since the report itself changes.</summary>
    public string? ChoiceValue
    {
        get => _choice;
        // A reload happens only when the value actually changes.
        set { if (Set(ref _choice, value)) { Attempt(Load); } }
    }
    private string _search = "";

    /// <summary>The search text — reloads as it is typed.</summary>
    public string SearchText
    {
        get => _search;
        // A null is stored as empty text, so search text is never null; each change triggers a
        // full reload.
        set { if (Set(ref _search, value ?? "")) { Attempt(Load); } }
    }
    private string _from = "";
    private string _to = "";
    private string _number = "";

    private IReadOnlyList<ReportColumn> _columns = Array.Empty<ReportColumn>();
    private IReadOnlyList<object[]> _raw = Array.Empty<object[]>();
    private IReadOnlyList<string[]> _rows = Array.Empty<string[]>();
    private string _summary = "";

    /// <summary>Where exports are written when no save dialog asks — the temporary folder when unset.</summary>
    public string ExportFolder { get; init; } = "";

    /// <summary>The period's start, as text.</summary>
    public string FromText { get => _from; set => Set(ref _from, value ?? ""); }

    /// <summary>The period's end, as text.</summary>
    public string ToText { get => _to; set => Set(ref _to, value ?? ""); }

    /// <summary>The number input, as text.</summary>
    public string NumberText { get => _number; set => Set(ref _number, value ?? ""); }

    /// <summary>The columns, with how each is aligned and its weight when printed.</summary>
    public IReadOnlyList<ReportColumn> Columns { get => _columns; private set => Set(ref _columns, value); }

    /// <summary>The rows, each cell already shown as text.</summary>
    public IReadOnlyList<string[]> Rows
    {
        get => _rows;
        private set { if (Set(ref _rows, value)) { Raise(nameof(IsEmpty)); } }
    }

    /// <summary>Totals and counts — printed once, under the table.</summary>
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    /// <summary>Whether the report has anything to show — decides the empty-state panel against the
    /// table under it.</summary>
    public bool IsEmpty => _rows.Count == 0;

    /// <summary>What the empty state says.</summary>
    public string EmptyText => Texts.Get("Rep.Empty");

    /// <summary>Recomputes — after filters change.</summary>
    public RelayCommand Refresh { get; }

    /// <summary>Prints the report.</summary>
    public RelayCommand Print { get; }

    /// <summary>Writes the report as a spreadsheet — asking where when a save dialog is available.</summary>
    public RelayCommand Export { get; }

    /// <summary>Asks where to save — <c>null</c> declines.</summary>
    public Func<string, string?>? PickSavePath { get; set; }

    /// <summary>Opens a file in its default application.</summary>
    public Action<string>? OpenFile { get; set; }

    /// <summary>Where the last report was exported — null before the first.</summary>
    public string? LastExported { get; private set; }

    /// <summary>The period's start — blank or unreadable opens unbounded.</summary>
    protected DateOnly? From => VoucherText.OptionalDate(FromText);

    /// <summary>The period's end — blank or unreadable opens unbounded.</summary>
    protected DateOnly? To => VoucherText.OptionalDate(ToText);

    /// <summary>
    /// The number input, read as a whole number no smaller than <paramref name="min"/>; otherwise
    /// fails with a message naming the minimum. Only Latin digits are read.
    /// </summary>
    protected int Number(int min)
    {
        // NumberStyles.None admits digits only: no sign, spaces, separators or non-Latin digits;
        // surrounding spaces are trimmed first. Values beyond int range also fail here.
        if (!int.TryParse(NumberText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int value) || value < min)
        {
            // NumberLabel is blank in the message for a report without a number input.
            throw new PublishingERP.Domain.DomainException(Texts.Format("Rep.BadNumber", NumberLabel ?? "", min));
        }
        return value;
    }

    private void Load()
    {
        // Columns and rows are both built before anything is assigned, so a failure in either
        // leaves the previous report on screen whole.
        IReadOnlyList<ReportColumn> columns = BuildColumns();
        (IReadOnlyList<object[]> rows, string summary) = Build();
        Columns = columns;
        _raw = rows;
        // Shown as text, each cell by its kind; the raw values are kept for the export.
        Rows = rows.Select(row => row.Select((value, i) => Show(value, columns[i].Kind)).ToArray()).ToList();
        Summary = summary;
    }

    /// <summary>
    /// Decimals format by column kind: Money to the currency's decimals, Percent with at most one
    /// decimal (12.35 becomes "12.4"), others as quantities. Ints get thousands separators.
    /// </summary>
    private string Show(object? value, ReportCell kind) => value switch
    {
        null => "",
        DateOnly d => Display.Date(d),
        decimal q when kind == ReportCell.Money => VoucherText.Total(q, S.Currency.Decimals),
        decimal q when kind == ReportCell.Percent => q.ToString("0.#", CultureInfo.InvariantCulture),
        decimal q => Display.AsQuantity(q),
        int i => i.ToString("N0", CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    /// <summary>What is on the screen, carried onto the paper.</summary>
    private IReadOnlyList<(string Label, string Value)> Filters()
    {
        List<(string, string)> filters = new();
        if (HasPeriod)
        {
            filters.Add((Texts.Get("Print.PeriodLabel"), PrintBuilder.Period(From, To)));
        }
        if (NumberLabel is { } n)
        {
            // Typed text is isolated so its direction does not disturb the surrounding label on
            // paper.
            filters.Add((n, Display.Isolate(NumberText.Trim())));
        }
        // The dropdown appears on paper only when the current value matches one of the choices.
        if (ChoiceLabel is { } c && Choices.FirstOrDefault(ch => ch.Value == ChoiceValue) is { } choice)
        {
            filters.Add((c, choice.Display));
        }
        // Blank search text is left off the printed filters.
        if (SearchLabel is { } search && SearchText.Trim().Length > 0)
        {
            filters.Add((search, Display.Isolate(SearchText.Trim())));
        }
        return filters;
    }

    private void DoExport()
    {
        string name = Title + ".xlsx";
        // A save dialog takes precedence; without one the file goes straight to the export folder,
        // or the temporary folder when none is set.
        string? path = PickSavePath is { } pick
            ? pick(name)
            : Path.Combine(ExportFolder.Length > 0 ? ExportFolder : Path.GetTempPath(), name);
        if (path is null)
        {
            return; // declined — the page is unchanged
        }

        // The first data row is the headers; the rest are raw values, so numbers stay numbers in
        // the spreadsheet while dates become display text.
        List<IReadOnlyList<object>> data = new() { _columns.Select(c => (object)c.Header).ToList() };
        data.AddRange(_raw.Select(r => (IReadOnlyList<object>)r.Select(v => v is DateOnly d ? Display.Date(d) : v).ToList()));
        // Widths turn the screen width into a spreadsheet width, one seventh of it and at least
        // 10: width 140 gives 20, width 35 gives 10. Columns without a width get 40.
        IReadOnlyList<double> widths = _columns.Select(c => c.Width > 0 ? Math.Max(10, c.Width / 7) : 40.0).ToList();

        try
        {
            string? folder = Path.GetDirectoryName(path);
            // A bare file name has no folder part, so nothing is created for it.
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            using FileStream stream = File.Create(path);
            Xlsx.Write(stream, new[] { new XlsxSheet(Title, data, widths) });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file-system and permission failures become a user message; any other exception
            // passes through unchanged.
            throw new PublishingERP.Domain.DomainException(Texts.Format("Rep.ExportFailed", Display.Isolate(path)));
        }

        // The last export path is recorded and the file opened only after the write succeeded.
        LastExported = path;
        Info = Texts.Format("Rep.Exported", path);
        OpenFile?.Invoke(path);
    }

    /// <summary>Builds the report's columns and rows from the session.</summary>
    protected abstract IReadOnlyList<ReportColumn> BuildColumns();
    /// <summary>
    /// Each row has one value per column, in column order; the summary is shown once under the
    /// table.
    /// </summary>
    protected abstract (IReadOnlyList<object[]> Rows, string Summary) Build();

    // Names for ids — the id itself where nothing is found.
    protected string ItemName(string id) => S.Kernel.Inventory.FindItem(id) is { } it ? Names.Of(it) : id;
    /// <summary>
    /// Unknown ids fall back to the id itself so the row still shows something.
    /// </summary>
    protected string LocationName(string id) => S.Kernel.Inventory.FindLocation(id) is { } l ? Names.Of(l) : id;
    /// <summary>
    /// A null code yields blank text instead of a lookup.
    /// </summary>
    protected string PartyName(string code) => code is null ? "" : Names.Party(S, code);

    /// <summary>A money amount, to the base currency's decimals.</summary>
    protected string Money(decimal v) => VoucherText.Total(v, S.Currency.Decimals);

    /// <summary>The <paramref name="part"/> as a share of the <paramref name="whole"/> — a percentage,
    /// one decimal at most.</summary>
    /// <returns><c>null</c> when there is no whole to be a share of.</returns>
    protected static decimal? Share(decimal part, decimal whole) =>
        whole == 0 ? null : Math.Round(part * 100 / whole, 1, MidpointRounding.AwayFromZero);

    /// <summary>The counterpart by name, or "no counterpart" where there is none.</summary>
    protected string PartnerName(string code) => code.Length == 0 ? Texts.Get("Rep.NoPartner") : PartyName(code);

    /// <summary>An account, by name.</summary>
    protected string AccountName(string code) => S.Kernel.Chart.Find(code) is { } a ? Names.Of(a) : code;

    /// <summary>An edition, by name — its id where the catalogue has no record of it, blank where
    /// there is no id.</summary>
    protected string EditionName(string id) =>
        id is null ? "" : S.Kernel.Catalog.FindEdition(id) is { } e ? Names.Of(e) : id;

    /// <summary>
    /// Shorthand for a column whose header is looked up by text key.
    /// </summary>
    protected static ReportColumn Col(string key, ReportCell kind = ReportCell.Text, double width = 0,
                                      float weight = 1.5f) =>
        new(Texts.Get(key), kind, width, weight);
}
