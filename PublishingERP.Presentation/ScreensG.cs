/*
 * Lets the user pick one of six export kinds, see how many rows it would give and write it as a
 * CSV file into a folder. Targets hold each kind's translated title and header list, Choices
 * mirrors them for selection, and the first target is the default. Changing the kind or either
 * date reruns the preview. Only the journal and trial balance kinds pass a date range to the
 * session's export builder.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One target the export can write.</summary>
public sealed record ExportTarget(ExportKind Kind, string Title, IReadOnlyList<string> Headers,
    bool IsPeriodic);

/// <summary>Exports any view or report as a spreadsheet file.</summary>
public sealed class ExportViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private ExportKind _kind;
    private string _from = "";
    private string _to = "";
    private string _preview = "";

    public ExportViewModel(ErpSession session, string folder)
    {
        _s = session;
        Folder = folder;

        Targets = new[]
        {
            Target(ExportKind.Parties, "Export.Target.Parties",
                "Col.Code", "Card.Name", "Card.Party.TaxNumber", "Card.Party.Phone", "Card.Party.Email",
                "Card.Party.Address"),
            Target(ExportKind.Items, "Export.Target.Items",
                "Col.Code", "Card.Name", "Card.Item.Unit", "Card.Item.Price", "Card.Item.Isbn"),
            Target(ExportKind.Accounts, "Export.Target.Accounts",
                "Col.Code", "Col.Account", "Col.Type", "Card.Account.Parent", "Card.Account.Postable"),
            Target(ExportKind.Books, "Export.Target.Books",
                "Col.Code", "Col.Title", "Col.Code", "Card.Book.Author", "Col.Editions"),
            Target(ExportKind.TrialBalance, "Export.Target.TrialBalance",
                "Col.Code", "Col.Account", "Col.Debit", "Col.Credit"),
            Target(ExportKind.JournalLines, "Export.Target.Journal",
                "Col.Number", "Col.Date", "Col.Document", "Col.Line", "Col.Code",
                "Col.Account", "Col.Party", "Col.Debit", "Col.Credit", "Col.Description"),
        };

        Choices = Targets
            .Select(t => new Choice<ExportKind>(t.Kind, t.Title))
            .ToList();
        // Selected uses Single, so each kind must occur once in Targets and _kind must always
        // match one of them. Starting from the first target keeps that true.
        _kind = Targets[0].Kind;

        Export = new RelayCommand(() => Attempt(Write));
        Refresh = new RelayCommand(() => Attempt(Preview));
        // Called directly rather than through Attempt, so a failure here escapes the constructor.
        Preview();
    }

    private static ExportTarget Target(ExportKind kind, string titleKey, params string[] headerKeys) =>
        new(kind, Texts.Get(titleKey),
            headerKeys.Select(Texts.Get).ToList(),
            kind is ExportKind.JournalLines or ExportKind.TrialBalance);

    public string? Folder { get; set; }

    public IReadOnlyList<ExportTarget> Targets { get; }

    public IReadOnlyList<Choice<ExportKind>> Choices { get; }

    public RelayCommand Export { get; }
    public RelayCommand Refresh { get; }
    public string Hint => Texts.Get("Export.Hint");

    public ExportTarget Selected => Targets.Single(t => t.Kind == _kind);

    public bool IsPeriodic => Selected.IsPeriodic;

    public string ColumnsText =>
        Texts.Format("Export.Columns", string.Join(Texts.ListSeparator, Selected.Headers));

    public ExportKind Kind
    {
        get => _kind;
        set
        {
            // An unchanged kind stops here. Otherwise IsPeriodic and ColumnsText are raised,
            // because both derive from Selected.
            if (!Set(ref _kind, value)) return;
            Raise(nameof(IsPeriodic));
            Raise(nameof(ColumnsText));
            Attempt(Preview);
        }
    }

    public string FromText
    {
        get => _from;
        set { if (Set(ref _from, value ?? "")) Attempt(Preview); }
    }

    public string ToText
    {
        get => _to;
        set { if (Set(ref _to, value ?? "")) Attempt(Preview); }
    }

    public string PreviewText
    {
        get => _preview;
        private set => Set(ref _preview, value);
    }

    public string? LastFile { get; private set; }

    private ExportFile Build()
    {
        // Kinds that are not periodic pass null for both bounds, even when dates have been typed.
        var mayPeriod = IsPeriodic;
        return _s.Exports.Build(Selected.Kind, Selected.Headers,
            mayPeriod ? VoucherText.OptionalDate(FromText) : null,
            mayPeriod ? VoucherText.OptionalDate(ToText) : null);
    }

    private void Preview()
    {
        var file = Build();
        PreviewText = Texts.Format("Export.Preview", file.Rows, Selected.Title);
    }

    private void Write()
    {
        var file = Build();
        // An empty export is refused before the folder is touched, so no empty file gets written.
        if (file.Rows == 0)
            throw new DomainException(Texts.Get("Export.Nothing"));
        var folder = Folder?.Trim();
        if (string.IsNullOrWhiteSpace(folder))
            throw new DomainException(Texts.Get("Backup.FolderRequired"));

        Directory.CreateDirectory(folder);
        // Slashes in the displayed date become dashes so that they do not split the path. A second
        // export of the same kind on the same day overwrites the first file.
        var name = $"{Selected.Kind}-{Display.Date(_s.Today).Replace('/', '-')}.csv";
        var path = Path.Combine(folder, name);
        // UTF8Encoding(true) writes a byte order mark, which spreadsheet programs use to detect
        // UTF-8.
        File.WriteAllText(path, file.Text, new System.Text.UTF8Encoding(true));
        LastFile = path;
        Info = Texts.Format("Export.Done", file.Rows, Display.Isolate(path));
        Preview();
    }
}
