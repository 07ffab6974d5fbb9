/*
 * Edits one stock item on top of CardViewModel. AllRows builds the list, Load fills the fields
 * from the inventory engine, Clear resets them for a new Book, and Persist builds a StockItem and
 * saves it either as a plain item or as a title, depending on its kind. For titles, LoadTitle adds
 * the author, the language, the printings with quantities received on posted GRN documents, and
 * the contracts. A cover change reads the picked file, uploads it through CoverPipeline, possibly
 * in the background, and then records it through the action that the work returns.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// The card of a stock item: a title or another item. A title also shows its printings, its contracts,
/// its author and its language.
/// </summary>
public sealed partial class ItemCardViewModel : CardViewModel<ItemCardRow>
{
    private string _cover;
    private string _authorCode;
    private int _section;
    private string _code = "";
    private string _name = "";
    private string _unit = "";
    private string _price = "";
    private string _isbn = "";
    private string _stock = "";
    private bool _active = true;
    private string _coverInfo = "";
    private string _language = "";
    private IReadOnlyList<PrintingRow> _printings = Array.Empty<PrintingRow>();
    private IReadOnlyList<ContractRow> _contracts = Array.Empty<ContractRow>();
    private bool _canEditIsbn = true;

    public ItemCardViewModel(ErpSession session) : base(session)
    {
        // The first choice has a null code and means no author. It is followed by parties with the
        // Author role, ordered ordinally by code and shown as "code — name".
        Authors = [new(null, Texts.Get("Card.Book.NoAuthor")), .. session.Kernel.Parties.All
            .Where(p => p.Roles.HasFlag(PartyRoles.Author)).OrderBy(p => p.Code, StringComparer.Ordinal)
            .Select(p => new Choice<string>(p.Code, p.Code + " — " + Names.Of(p)))];
        ChangeCover = new RelayCommand(() => Attempt(DoChangeCover));
        Reload();
        Clear();
    }

    /// <summary>The shell, for the cover's picker and its file store.</summary>
    public ShellViewModel Shell { get; init; }

    /// <summary>The file to put in the cover, or nothing.</summary>
    public Func<string> PickCover { get; set; }

    /// <summary>Runs a piece of work in the background; when unset, the work runs in place.</summary>
    public Action<Func<Action>> RunInBackground { get; set; }

    public RelayCommand ChangeCover { get; }

    // ---- the cover ----

    public string CoverUrl
    {
        get => _cover;
        private set
        {
            if (Set(ref _cover, value))
                Raise(nameof(HasCover));
        }
    }

    public bool HasCover => _cover != null;

    public string CoverInfo
    {
        get => _coverInfo;
        private set => Set(ref _coverInfo, value);
    }

    /// <summary>
    /// A null cover clears both the URL and the info text. Otherwise the info shows the local
    /// upload date as yyyy/MM/dd and the size in whole KiB, truncated, so 2,500 bytes shows as 2.
    /// </summary>
    private void ShowCover(ItemCover cover)
    {
        CoverUrl = cover?.Url;
        CoverInfo = cover == null
            ? ""
            : Texts.Format("Card.Item.CoverInfo",
                Display.Isolate(cover.UploadedAtUtc.ToLocalTime().ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture)),
                (cover.Bytes / 1024).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    private void DoChangeCover()
    {
        // A new card, or a code with no stored item, has nothing to attach a cover to, so it fails
        // before any file is picked. Without a Shell the command silently stops.
        var item = IsNew ? null : Session.Kernel.Inventory.FindItem(Code);
        if (item == null)
            throw new DomainException(Texts.Get("Card.Item.SaveBeforeCover"));
        if (Shell == null)
            return;
        var file = PickCover?.Invoke();                                            // nothing chosen, nothing done
        if (file == null)
            return;
        // The file is read before the work is handed to Run, so a read failure here is raised
        // straight into the Attempt that wraps the command.
        var bytes = File.ReadAllBytes(file);
        Run(() =>
        {
            CoverUpload uploaded = null;
            string failure = null;
            // Failures are turned into text rather than rethrown, because this work may run
            // through RunInBackground. The four listed exception types share the unreadable text,
            // and other exception types are not caught here.
            try { uploaded = CoverPipeline.Upload(Shell, item, bytes); }
            catch (DomainException e) { failure = ErrorText.Of(e.Message); }
            catch (CloudException e) { failure = e.Display; }
            catch (Exception e) when (e is IOException or NotSupportedException or ArgumentException or InvalidOperationException)
                { failure = Texts.Get("Covers.State.Unreadable"); }
            // The returned action runs after the work and either reports the failure or records
            // the upload.
            return () => ReadyCover(item, uploaded, failure);
        });
    }

    /// <summary>
    /// With RunInBackground unset, the work and then its returned action both run at once on the
    /// calling thread. When it is set, the delegate receives the work and handling it is up to the
    /// delegate.
    /// </summary>
    private void Run(Func<Action> work)
    {
        var run = RunInBackground;
        if (run != null)
        {
            run(work);
            return;
        }
        work()();
    }

    private void ReadyCover(StockItem item, CoverUpload uploaded, string failure)
    {
        Attempt(() =>
        {
            // A missing upload becomes an error, and a null failure text falls back to the
            // storage-failed text. Attempt reports it; on success, Record's result is shown.
            if (uploaded == null)
                throw new DomainException(failure ?? Texts.Get("Covers.StorageFailed"));
            ShowCover(CoverPipeline.Record(Session, item, uploaded));
            Info = Texts.Get("Card.Item.CoverSaved");
        });
    }

    // ---- a title's data: its author, its contract and its language ----

    public IReadOnlyList<Choice<string>> Authors { get; }

    /// <summary>The author of the title.</summary>
    public string AuthorCode
    {
        get => _authorCode;
        set => Set(ref _authorCode, value);
    }

    public string Language
    {
        get => _language;
        set => Set(ref _language, value ?? "");
    }

    /// <summary>The printings of the title.</summary>
    public IReadOnlyList<PrintingRow> Printings
    {
        get => _printings;
        private set
        {
            if (!Set(ref _printings, value))
                return;
            Raise(nameof(HasPrintings));
        }
    }

    public bool HasPrintings => _printings.Count > 0;

    /// <summary>The contracts of the title, with the copyright holders each is with.</summary>
    public IReadOnlyList<ContractRow> Contracts
    {
        get => _contracts;
        private set
        {
            if (!Set(ref _contracts, value))
                return;
            Raise(nameof(HasContracts));
        }
    }

    public bool HasContracts => _contracts.Count > 0;

    private void LoadTitle(StockItem i)
    {
        // Only kinds with printings look up a book. With no book, the author is null, the language
        // is empty and the contracts are empty, although printings are still fetched by item id.
        var book = i.Kind.HasPrintings() ? Session.MasterData.BookOf(i.Id) : null;
        AuthorCode = book?.AuthorPartyCode;
        Language = book?.OriginalLanguage ?? "";
        var docs = Session.Kernel.Documents.All;
        Printings = Session.MasterData.PrintingsOf(i.Id).Select(e =>
        {
            // For each printing, received is the sum of line quantities over posted GRN documents
            // whose EditionId matches the printing id, ignoring case. The date is the latest such
            // document date, or empty when there is none. For example, two posted GRNs of 500 and
            // 300 give 800.
            var grns = docs.Where(d => d.Type.Code == "GRN"
                                       && d.Status == DocumentStatus.Posted
                                       && string.Equals(d.EditionId, e.Id, StringComparison.OrdinalIgnoreCase)).ToList();
            return new PrintingRow(DataText.Of(e.Name), Qty(e.PrintRun),
                Qty(grns.SelectMany(d => d.Lines).Sum(l => l.Quantity)),
                grns.Count == 0 ? "" : Display.Date(grns.Max(d => d.Date)));
        }).ToList();
        // Contracts are matched to the book id ignoring case and ordered ordinally by id. A lump
        // sum shows as money; otherwise the rate is multiplied by 100 with up to two decimals, so
        // 0.125 shows as "12.5%".
        Contracts = book == null
            ? Array.Empty<ContractRow>()
            : Session.Kernel.Catalog.Contracts
                .Where(c => string.Equals(c.BookId, book.Id, StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => c.Id, StringComparer.Ordinal)
                .Select(c => new ContractRow(Display.Isolate(c.Id),
                    VoucherText.PartyName(Session, c.AuthorPartyCode),
                    c.Kind == AuthorContractKind.LumpSum
                        ? Money(c.LumpSum)
                        : Display.Isolate((c.RoyaltyRate * 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%"),
                    Texts.Get(c.IsActive ? "Card.Active" : "Card.Inactive")))
                .ToList();

    }



    protected override string OperationName => "SaveItem";
    public override string FormTitle => IsNew ? Texts.Get("Card.Item.New") : Texts.Format("Card.Item.Edit", Code);

    // ---- presented values ----

    public string Code
    {
        get => _code;
        set => Set(ref _code, value ?? "");
    }

    public string Name
    {
        get => _name;
        set => Set(ref _name, value ?? "");
    }

    public string Unit
    {
        get => _unit;
        set => Set(ref _unit, value ?? "");
    }

    public string PriceText
    {
        get => _price;
        set => Set(ref _price, value ?? "");
    }

    /// <summary>
    /// The ISBN, or the barcode of an item of the other kind. It stays editable while the item has no
    /// ISBN or no stock moves.
    /// </summary>
    public string Isbn
    {
        get => _isbn;
        set => Set(ref _isbn, value ?? "");
    }

    public bool CanEditIsbn
    {
        get => _canEditIsbn;
        private set => Set(ref _canEditIsbn, value);
    }

    public bool IsActive
    {
        get => _active;
        set => Set(ref _active, value);
    }

    // ---- what the kind decides ----

    public bool HasTitle => _kind.HasPrintings();

    public string IsbnLabel => Texts.Get(_kind == StockItemKind.Other ? "Card.Item.Barcode" : "Card.Item.Isbn");

    /// <summary>The designer of an educational aid, else the title's author.</summary>
    public string AuthorLabel => Texts.Get(_kind == StockItemKind.EducationalAid ? "Card.Item.Designer" : "Card.Book.Author");

    // ---- what it holds, of its own, found by the engine ----

    public string StockText
    {
        get => _stock;
        private set => Set(ref _stock, value);
    }

    /// <summary>
    /// Zero shows as a bare "0" instead of being padded to the currency's decimals.
    /// </summary>
    private string Money(decimal v) => v == 0 ? "0" : Display.Money(v, Session.Currency.Decimals);
    private static string Qty(decimal q) => Display.AsQuantity(q);

    // ---- list ----

    protected override IEnumerable<ItemCardRow> AllRows() =>
        Session.Kernel.Inventory.Items.OrderBy(i => i.Id, StringComparer.Ordinal)
            .Select(i => new ItemCardRow(i.Id, Names.Of(i), Texts.Get("ItemKind." + i.Kind), i.Unit ?? "",
                i.SalePrice is { } v ? Money(v) : "",
                Qty(Session.Kernel.Inventory.QuantityOnHand(i.Id)),
                Texts.Get(i.IsActive ? "Card.Active" : "Card.Inactive")));
    protected override bool Matches(ItemCardRow r, string q) =>
        r.Code.Contains(q, StringComparison.OrdinalIgnoreCase) || Has(r.Name, q);
    protected override ItemCardRow RowFor(string key) => Rows.FirstOrDefault(r => r.Code == key);

    protected override void Load(ItemCardRow row)
    {
        var i = Session.Kernel.Inventory.FindItem(row.Code);
        var engine = Session.Kernel.Inventory;
        Code = i.Id;
        Name = i.Name;
        EnglishName = i.EnglishName ?? "";
        Unit = i.Unit ?? "";
        Isbn = i.Isbn ?? "";
        IsActive = i.IsActive;
        // The ISBN stays editable while the item has no ISBN or while no inventory move refers to
        // it. A stored ISBN plus any move locks it.
        CanEditIsbn = i.Isbn == null || engine.Moves.All(m => !string.Equals(m.ItemId, i.Id, StringComparison.OrdinalIgnoreCase));
        // The price is written invariantly, so Persist's invariant parse reads it back unchanged.
        PriceText = i.SalePrice is { } p ? p.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        Kind = i.Kind;
        _editionId = i.EditionId;
        StockText = Texts.Format("Card.Item.Stock",
            Qty(engine.QuantityOnHand(i.Id)), Money(engine.InventoryValue(i.Id)),
            Display.Money(engine.AverageCost(i.Id), Math.Max(Session.Currency.Decimals, 2)));
        ShowCover(Session.Kernel.Covers.Of(i.Id));
        LoadTitle(i);
    }
    protected override string NextCode() => Session.MasterData.NextItemCode(_kind);

    protected override void OnIsNewChanged()
    {
        if (IsNew)
            CanEditIsbn = true;
    }

    protected override string CurrentCode => Code;

    protected override void Clear()
    {
        Code = Name = Isbn = PriceText = EnglishName = "";
        CanEditIsbn = true;
        Unit = Texts.Get("Card.Item.DefaultUnit");
        Kind = StockItemKind.Book;
        IsActive = true;
        _editionId = null;
        StockText = "";
        ShowCover(null);
        AuthorCode = null;
        Language = "";
        Printings = Array.Empty<PrintingRow>();
        Contracts = Array.Empty<ContractRow>();
        Section = 0;
    }

    protected override string Persist()
    {
        decimal? price = null;
        if (!string.IsNullOrWhiteSpace(PriceText))
        {
            // A blank price means no price. Otherwise the text goes through Display.Western and is
            // parsed invariantly with NumberStyles.Number, which allows thousands separators, so
            // "1,250.50" gives 1250.50. Text that cannot be parsed throws.
            if (!decimal.TryParse(Display.Western(PriceText), System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var p))
                throw new DomainException(Texts.Get("Card.Item.PriceInvalid"));
            price = p;
        }

        // A new item passes an empty code and an existing one passes its own. Kinds without
        // printings go to SaveItem; titles go to SaveTitle with the author and language. In both
        // cases the saved item's Id is returned.
        var item = new StockItem(IsNew ? "" : Code, Name, Kind, _editionId, Unit, price, Isbn, IsActive, EnglishName);
        if (!Kind.HasPrintings())
            return SessionCommands.Do(Session, Session.MasterData.SaveItem, item).Id;
        return SessionCommands.Do(Session, Session.MasterData.SaveTitle,
            item, AuthorCode, Language, (string)null).Id;
    }
}
