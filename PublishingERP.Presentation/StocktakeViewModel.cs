using System.Runtime.CompilerServices;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// مستند الجرد كما ينزل بالطباعة: التاريخ، المستودع، والبنود بما عدُّ منها. الرصيد الدفتري
/// لا يطبع في الشاشة العمياء — "اختفاء الرصيد", الكتاب ص.١٠٩.
/// </summary>
public sealed record StocktakeSheet(
    DateOnly Date,
    string LocationName,
    IReadOnlyList<StocktakeSheetLine> Lines,
    bool Blind = false);

public sealed record StocktakeSheetLine(
    string ItemId,
    string Name,
    string Unit,
    decimal Book,
    decimal? Counted);

/// <summary>
/// شاشة تعديل المخزون بالجرد — كتاب «المستودعات» القسم الخامس والثمانون.
/// الرصيد الدفتري حقل للقراءة المجردة: لا يُدخَل إلى البرنامج إلا ما عُدَّ فعلاً (التوثيق).
/// فرق الكمية لا يصل للحسابات إلا بالاعتماد.
/// </summary>
public sealed class StocktakeViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private string _location;
    private StocktakePendingRow? _selectedPending;
    private readonly string? _fixed;
    private string _date = "", _summary = "";
    private bool _onlyWithStock = true;
    private IReadOnlyList<StocktakeLine> _lines = Array.Empty<StocktakeLine>();
    private IReadOnlyList<StocktakePendingRow> _pending = Array.Empty<StocktakePendingRow>();
    // «رف» الجرد الدوري: بداية موقعية اختيارية — الكتاب ص.١١٠
    private string _shelf = "";

    /// <summary>
    /// warehouse (مدير المخازن): مثبت على مستودع — الكتاب ص.١٠٨؛ cycle: الجرد الدوري — ص.١١٠.
    /// </summary>
    public StocktakeViewModel(ErpSession session, bool blind = false, string? warehouse = null, bool cycle = false)
    {
        _s = session; Blind = blind; IsCycle = cycle; _fixed = warehouse;
        Warehouses = PublishingLists.Warehouses(session);
        // ثابت: يحضر كما هو معه — لا يفرضه اختيار مخزن آخر.
        Refresh = new RelayCommand(() => Attempt(Load)); Print = new RelayCommand(() => this.PrintDocument(session, () => PrintBuilder.Stocktake(session, Sheet())));
        SaveForApproval = new RelayCommand(() => Attempt(SaveDraft));
        Approve = new RelayCommand(() => Attempt(ApproveSelected));
        CancelDraft = new RelayCommand(() => Attempt(CancelSelected));
        // With no fixed warehouse the location starts at the default warehouse and may be null,
        // which Load reports as "warehouse required". A fixed id takes the spelling of the
        // matching list entry, ignoring case, and otherwise is kept as given.
        DateText = Display.Date(session.Today); _location = warehouse is null ? VoucherText.DefaultWarehouse(Warehouses)?.Value : Warehouses.FirstOrDefault(w => string.Equals(w.Value, warehouse, StringComparison.OrdinalIgnoreCase))?.Value ?? warehouse;
        Load(); LoadPending();
    }

    public bool IsLocationFixed => _fixed is not null;
    public string LocationFixedText => _fixed is null ? "" : Names.Location(_s, _fixed);
    public IReadOnlyList<Choice<string>> Warehouses { get; }
    /// <summary>
    /// حفظ الجرد لاعتماده لاحقاً: بند للمسودة في كل حالة؛ الاعتماد فعل مدير المخازن بأمر الشراء
    /// الموحد فقط — الكتاب ص.١١٠.
    /// </summary>
    public RelayCommand SaveForApproval { get; }
    /// <summary>
    /// اعتماد المحدد: ترحيل تكميلي + قرار تلقائي لبنوده — الكتاب ص.١١٠، النواة
    /// StocktakeService.Approve.
    /// </summary>
    public RelayCommand Approve { get; }
    /// <summary>
    /// إلغاء المحدد: النواة تنشئ ترحيلاً مقابلاً وترجع الرصيد — الكتاب ص.١١٠؛ لا حذف
    /// نهائياً مع بقاء الأثر.
    /// </summary>
    public RelayCommand CancelDraft { get; }
    /// <summary>
    /// إظهار نمط الاعتماد: للمدير فقط وخارج الشاشة العمياء —
    /// الكتاب ص.١١٠/١١١.
    /// </summary>
    public bool CanApprove => !Blind && _s.CurrentUser?.IsAdmin == true;

    /// <summary>
    /// الشاشة العمياء (قرار ١٤٣): تحذير الشاشة نصه خاص بها — الكتاب ص.١٠٩.
    /// </summary>
    public bool Blind { get; }
    /// <summary>
    /// الجرد الدوري: يُرشَّح البند ببداية الرف — الكتاب ص.١١٠.
    /// </summary>
    public bool IsCycle { get; }
    /// <summary>
    /// المسودات المعلقة في الشاشة (قرار ١٤٢): finance يراها (اعتمادها، القسم السابع والعشرون)،
    /// manager يراها ويحذفها (الكتاب ص.١٠٩، ١١١).
    /// </summary>
    public IReadOnlyList<StocktakePendingRow> Pending
    {
        get => _pending;
        private set => Set(ref _pending, value);
    }
    public StocktakePendingRow? SelectedPending
    {
        get => _selectedPending;
        set => Set(ref _selectedPending, value);
    }
    public RelayCommand Refresh { get; }
    public RelayCommand Print { get; }
    /// <summary>
    /// الشاشة العمياء (قرار ١٤٣): تحذير الشاشة نصه خاص بها، الرصيد لا يجيء في البند — الكتاب ص.١٠٩.
    /// </summary>
    public string Hint => Texts.Get(IsCycle ? "Stocktake.Cycle.Hint" : Blind ? "Stocktake.Blind.Hint" : "Stocktake.Hint");
    /// <summary>
    /// بلاغ محضر الشاشة العمياء (قرار ١٤٣): ينص على أنه محفوظ بالنواة، ولا رصيد دفتري
    /// تحته — نفس معيار القرار ١٤٠.
    /// </summary>
    public string PendingNote => Texts.Get(Blind ? "Stocktake.Blind.Pending" : "Stocktake.Pending");
    /// <summary>
    /// منزلة النقود.
    /// </summary>
    internal int Decimals => _s.Currency.Decimals;
    public string DateText { get => _date; set => Set(ref _date, value ?? ""); }
    /// <summary>
    /// On a fixed-location screen the setter ignores changes and does not reload.
    /// </summary>
    public string? LocationId { get => _location; set { if (_fixed is null && Set(ref _location, value)) Attempt(Load); } }
    public string ShelfText { get => _shelf; set { if (Set(ref _shelf, value ?? "")) Attempt(Load); } }
    public bool OnlyWithStock { get => _onlyWithStock; set { if (Set(ref _onlyWithStock, value)) Attempt(Load); } }
    internal void Recalculate()
    {
        int counted = Lines.Count(l => l.IsCounted), d = _s.Currency.Decimals;
        if (counted == 0) { Summary = Texts.Format("Stocktake.Ready", Lines.Count); return; }
        // عمياء: العدد فقط — الفوارق تظهر بعد الاعتماد بنواة الجرد لا في الشاشة (كتاب ص.١٠٩).
        if (Blind) { Summary = Texts.Format("Stocktake.Blind.Summary", counted, Lines.Count); return; }
        var differing = Lines.Where(l => l.IsCounted && l.Difference != 0).ToList();
        // A shortage line has a negative difference, so its value is negated to total it as a
        // positive amount. Rounding is applied to the total, not to each line.
        decimal shortage = _s.Currency.Round(differing.Where(l => l.Difference < 0).Sum(l => -l.DifferenceValue));
        decimal surplus = _s.Currency.Round(differing.Where(l => l.Difference > 0).Sum(l => l.DifferenceValue));
        Summary = Texts.Format("Stocktake.Counted.Summary", counted, Lines.Count, differing.Count, VoucherText.Total(shortage, d), VoucherText.Total(surplus, d));
    }
    public IReadOnlyList<StocktakeLine> Lines
    {
        get => _lines;
        private set => Set(ref _lines, value);
    }
    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    private void Load()
    {
        var inv = _s.Kernel.Inventory;
        var location = _location;
        if (location is null)
        {
            Lines = Array.Empty<StocktakeLine>();
            Summary = Texts.Get("Pub.WarehouseRequired");
            return;
        }
        // Items are ordered by Id with ordinal comparison so the line order does not depend on
        // culture. The shelf filter only applies on a cycle count with a non-empty trimmed shelf,
        // and matches a case-insensitive prefix of the item's bin; an item with no bin becomes ""
        // and drops out once a shelf is given.
        Lines = inv.Items.OrderBy(i => i.Id, StringComparer.Ordinal)
                          .Select(i => new { Item = i, Book = inv.QuantityAt(i.Id, location), Average = inv.AverageCost(i.Id) })
                          .Where(x => !OnlyWithStock || x.Book != 0)
                          .Where(x => !IsCycle || _shelf.Trim().Length == 0 || (inv.BinOf(x.Item.Id, location) ?? "").StartsWith(_shelf.Trim(), StringComparison.OrdinalIgnoreCase))
                          .Select(x => new StocktakeLine(this, x.Item.Id, Names.Of(x.Item), x.Item.Unit ?? "", x.Book, x.Average)).ToList();
        // The summary is recalculated on every load, since the line set and the filters may have
        // changed.
        Recalculate();
    }

    /// <summary>
    /// حفظ المعدود مسودة. لا ترحيل ولا قيد — الكتاب ص.١٠٩؛ النواة StocktakeService.Save.
    /// </summary>
    private void SaveDraft()
    {
        string location = _location ?? throw new DomainException(Texts.Get("Pub.WarehouseRequired"));
        // Counted is non-null for every line that passes IsCounted, which is what the ! relies on.
        // Lines not counted are left out of the draft rather than saved as zero.
        var counts = Lines.Where(l => l.IsCounted)
                          .Select(l => new StocktakeCount(l.ItemId, l.Counted!.Value)).ToList();
        // A draft with no counted items is refused before anything is saved.
        if (counts.Count == 0)
            throw new DomainException(Texts.Get("Stocktake.NothingCounted"));
        Document doc = SessionCommands.Do(_s, _s.Stocktakes.Save, VoucherText.Date(DateText), location, (IReadOnlyList<StocktakeCount>)counts, (string?)null);
        LoadPending();
        // The selection moves to the new draft, provided it appears among the pending drafts
        // listed for this screen.
        SelectedPending = Pending.FirstOrDefault(p => p.Id == doc.Id);
        Info = Texts.Format("Stocktake.Saved", doc.Lines.Count);
    }

    /// <summary>
    /// اعتماد المسودة المحددة: ترحيل بالقيمة الحالية لكل صنف + قيد بالفروق — النظام 11
    /// «الجرد ثابت العدد» ومعيارا «لا يوجد ترحيل افتراضي للجرد» و«الجرد بالحركة المحسوبة».
    /// </summary>
    private void ApproveSelected()
    {
        var pending = _selectedPending ?? throw new DomainException(Texts.Get("Stocktake.ChoosePending"));
        var (doc, entry) = SessionCommands.Do(_s, _s.Stocktakes.Approve, pending.Id);
        // After approval the pending list is reloaded first, then the lines, so the book
        // quantities reflect the approved count.
        LoadPending();
        Load();
        Info = Texts.Format("Stocktake.Approved", doc.Number, entry.Number);
    }

    /// <summary>
    /// إلغاء المعلق المحدد: النواة تنشئ ترحيلاً مقابلاً؛ لا حذف
    /// نهائياً مع بقاء الأثر — الكتاب ص.١١٠.
    /// </summary>
    private void CancelSelected()
    {
        var pending = _selectedPending ?? throw new DomainException(Texts.Get("Stocktake.ChoosePending"));
        SessionCommands.Do(_s, _s.Stocktakes.Cancel, pending.Id);
        // Lines are not reloaded here, unlike after approval.
        LoadPending();
        Info = Texts.Get("Stocktake.Cancelled");
    }

    /// <summary>
    /// كل معلق صف واحد يُعرض فيه عمودا الإنقاص والزيادة بالقيمة، ويُخفيان في الشاشة العمياء (قرار ١٤٢).
    /// </summary>
    private void LoadPending()
    {
        int d = _s.Currency.Decimals;
        string Value(Document doc, bool shortage, int d)
        {
            // Shortage sums lines with negative quantity and surplus sums lines with positive
            // quantity, each as |quantity| × unit price and then rounded. For example, lines of -2
            // at 5 and +1 at 3 give a shortage of 10 and a surplus of 3.
            decimal v = _s.Currency.Round(doc.Lines.Where(l => shortage ? l.Quantity < 0 : l.Quantity > 0).Sum(l => Math.Abs(l.Quantity) * l.UnitPrice));
            // A zero value shows as empty, and on the blind screen both columns are always empty.
            return v == 0 || Blind ? "" : Display.Money(v, d);
        }
        // ترشيح المعلق بمستودع الشاشة: كل نقطة تدخل تروي معلقها فقط
        // (الجرد القسم الخامس والثمانون/ص.١٠٨، الجرد الدوري ص.١١٠، أمر والشراء ص.١١٣).
        Pending = _s.Stocktakes.Pending().Where(doc => _fixed is null || string.Equals(doc.LocationId, _fixed, StringComparison.OrdinalIgnoreCase)).Select(doc =>
                new StocktakePendingRow(doc.Id, Display.Date(doc.Date), Names.Location(_s, doc.LocationId), doc.Lines.Count, Value(doc, true, d), Value(doc, false, d), doc.Created.UserId)).ToList();
        // The selection is cleared when a reload no longer contains it, so Approve and Cancel
        // cannot act on a draft that is gone or was filtered out.
        if (SelectedPending is { } sel && Pending.All(p => p.Id != sel.Id))
            SelectedPending = null;
    }

    public StocktakeSheet Sheet()
    {
        // Printing needs a location, so the same "warehouse required" error applies. The Blind
        // flag is passed to the sheet so the printed sheet can match the screen.
        string location = _location ?? throw new DomainException(Texts.Get("Pub.WarehouseRequired"));
        return new StocktakeSheet(VoucherText.Date(DateText), Names.Location(_s, location), Lines.Select(l => new StocktakeSheetLine(l.ItemId, l.Name, l.Unit, l.Book, l.Counted)).ToList(), Blind);
    }
}
