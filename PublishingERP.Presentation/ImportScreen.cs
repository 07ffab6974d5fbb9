using System.Globalization;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One previewed import line (display-ready; Latin digits, bidi-isolated where needed).</summary>
public sealed record ImportRowView(string Number, string Code, string Name, string Details, string Status, bool IsValid);

/// <summary>One importable register, offered in the target picker.</summary>
public sealed partial record ImportTarget(string Key, string Title, PartyRoles Roles, StockItemKind? ItemKind);

public sealed partial record ImportTarget
{
    /// <summary>An items register rather than a people one: it names the kind of item it adds.</summary>
    public bool IsItems => ItemKind is not null;
}

/// <summary>The Import register book: load an exported file and register its people or its items,
/// with a preview that marks every rejected line and says why.</summary>
public sealed class ImportViewModel : PageViewModel
{
    readonly ErpSession _s;
    string _target;
    string _path = "";
    string _summary = "";
    IReadOnlyList<ImportRowView> _rows = Array.Empty<ImportRowView>();

    // The parsed input, kept so saving is exactly what was previewed.
    IReadOnlyList<Party>? _parties;
    IReadOnlyList<StockItem>? _items;

    public ImportViewModel(ErpSession session)
    {
        _s = session;
        Targets = new[]
        {
            new ImportTarget("Customer", Texts.Get("Import.Target.Customer"), PartyRoles.Customer, null),
            new ImportTarget("Supplier", Texts.Get("Import.Target.Supplier"), PartyRoles.Supplier, null),
            new ImportTarget("Distributor", Texts.Get("Import.Target.Distributor"), PartyRoles.Distributor, null),
            new ImportTarget("Author", Texts.Get("Import.Target.Author"), PartyRoles.Author, null),
            new ImportTarget("Printer", Texts.Get("Import.Target.Printer"), PartyRoles.Printer, null),
            new ImportTarget("Book", Texts.Get("Import.Target.Book"), PartyRoles.None, StockItemKind.Book),
            new ImportTarget("Material", Texts.Get("Import.Target.Material"), PartyRoles.None, StockItemKind.RawMaterial),
            new ImportTarget("EducationalAid", Texts.Get("Import.Target.EducationalAid"), PartyRoles.None, StockItemKind.EducationalAid),
            new ImportTarget("Other", Texts.Get("Import.Target.Other"), PartyRoles.None, StockItemKind.Other),
        };
        Choices = Targets.Select(t => new Choice<string>(t.Key, t.Title)).ToList();
        _target = Targets[0].Key;
        Browse = new RelayCommand(() => Attempt(() =>
        {
            if (PickFile?.Invoke() is { } chosen)
            {
                StatementPath = chosen;
                // Choosing a file previews it at once, replacing any earlier preview.
                Read();
            }
        }));
        Preview = new RelayCommand(() => Attempt(Read));
        Import = new RelayCommand(() => Attempt(Save));
        Summary = Texts.Get("Import.Ready");
    }

    /// <summary>Shows the operating system file picker and returns the chosen path; <c>null</c> if cancelled.</summary>
    public Func<string?>? PickFile { get; set; }

    public IReadOnlyList<ImportTarget> Targets { get; }
    public IReadOnlyList<Choice<string>> Choices { get; }

    public RelayCommand Browse { get; }
    public RelayCommand Preview { get; }
    public RelayCommand Import { get; }

    /// <summary>The statement format, shown to the user.</summary>
    public string Hint => Texts.Get("Import.Hint");

    /// <summary>The columns the chosen target accepts.</summary>
    public string ColumnsText => Selected.IsItems
        ? Texts.Get("Import.Columns.Items")
        : Texts.Get("Import.Columns.Parties");

    /// <summary>
    /// Each target Key must appear exactly once, or Single throws.
    /// </summary>
    public ImportTarget Selected => Targets.Single(t => t.Key == _target);

    /// <summary>The block being imported; the preview is discarded if it changes.</summary>
    public string TargetKey
    {
        get => _target;
        set
        {
            // A null target falls back to the first one. The preview is discarded only when the
            // key actually changes, because the parsed lines were read for the old target's roles
            // or kind.
            if (!Set(ref _target, value ?? Targets[0].Key)) return;
            Raise(nameof(ColumnsText));
            // The old preview was parsed for another target's roles or kind, so it cannot be saved
            // under the new one.
            Clear();
        }
    }

    /// <summary>The statement file path.</summary>
    public string StatementPath
    {
        get => _path;
        set => Set(ref _path, value ?? "");
    }

    /// <summary>The previewed lines.</summary>
    public IReadOnlyList<ImportRowView> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    /// <summary>The preview's verdict, in words.</summary>
    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    /// <summary>Whether any previewed line was refused (saving then brings nothing).</summary>
    public bool HasRejected => Rows.Any(r => !r.IsValid);

    void Clear()
    {
        _parties = null;
        _items = null;
        Rows = Array.Empty<ImportRowView>();
        Summary = Texts.Get("Import.Ready");
        // Rows was emptied, so the rejected flag must be refreshed too.
        Raise(nameof(HasRejected));
    }

    string Text()
    {
        var path = StatementPath.Trim();
        // A blank or whitespace-only path is refused before the file system is touched.
        if (path.Length == 0) throw new DomainException(Texts.Get("Import.PathRequired"));
        if (!File.Exists(path)) throw new DomainException(Texts.Format("Bank.FileMissing", path));
        return File.ReadAllText(path);
    }

    void Read()
    {
        var text = Text();
        var target = Selected;
        IReadOnlyList<ImportPreviewRow> rows;
        if (target.ItemKind is { } kind)
        {
            // The other list is dropped so that Save picks the branch that matches this preview.
            _parties = null;
            _items = _s.Imports.ReadItems(text, kind);
            rows = _s.Imports.Preview(_items);
        }
        else
        {
            // The item list is dropped for the same reason, so that a stale item list cannot win
            // over the parties just read.
            _items = null;
            _parties = _s.Imports.ReadParties(text, target.Roles);
            rows = _s.Imports.Preview(_parties);
        }

        // The line number is formatted with the invariant culture to keep Latin digits. It and the
        // code are isolated so right-to-left text around them does not reorder them.
        Rows = rows.Select(r => new ImportRowView(
            Display.Isolate(r.Number.ToString(CultureInfo.InvariantCulture)), Display.Isolate(r.Code), r.Name, r.Details,
            r.Problem ?? Texts.Get("Import.Status.Ready"), r.IsValid)).ToList();
        // HasRejected is derived from Rows, so its change must be announced by hand.
        Raise(nameof(HasRejected));

        var rejected = rows.Count(r => !r.IsValid);
        Summary = rejected == 0
            ? Texts.Format("Import.PreviewReady", rows.Count, target.Title)
            : Texts.Format("Import.PreviewRejected", rows.Count, rejected);
    }

    void Save()
    {
        // Rows is empty until a read succeeds and again after Clear, which also nulls both parsed
        // lists.
        if (Rows.Count == 0) throw new DomainException(Texts.Get("Import.NothingRead"));
        // Registering is all or nothing: a single refused line blocks the whole file.
        if (HasRejected) throw new DomainException(Texts.Get("Import.RejectedFirst"));

        // Exactly one of the parsed lists is set after a read, so a null item list means the
        // preview was of parties.
        ImportResult result = _items is { } items
            ? SessionCommands.Do(_s, _s.Imports.ImportItems, items)
            : SessionCommands.Do(_s, _s.Imports.ImportParties, _parties!);
        Info = Texts.Format("Import.Done", result.Total, Selected.Title, result.Added, result.Updated);
        // The preview is discarded after saving, so the same lines cannot be registered twice
        // without a fresh read.
        Clear();
    }
}
