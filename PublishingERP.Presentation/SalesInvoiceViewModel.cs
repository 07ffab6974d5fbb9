using System.Collections.ObjectModel;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// نموذج <strong>فاتورة بيع</strong> — يبيع المخزون المتاح ويُقيّد القيود بالكامل.
/// </summary>
public sealed class SalesInvoiceViewModel : PageViewModel, IPostingForm
{
    /// <summary>
    /// Every member reads and posts through this one session; the view model owns no other state
    /// source.
    /// </summary>
    private readonly ErpSession _s;
    private bool _credit;
    private Choice<string>? _customer;
    private string _date = "";

    private string _due = "";
    private string _net = "0";
    private string _tax = "0";
    private string _total = "0";
    private string _customerBalance = "";
    private Choice<string>? _warehouse;
    private string? _quotationId;
    private string _quotationInfo = "";
    private Choice<string>? _treasury;

    /// <summary>الخزائن المتاحة — اسم وعملة لكل واحدة.</summary>
    public IReadOnlyList<Choice<string>> Treasuries { get; private set; } = [];
    private string _taxSummary = "";

    /// <summary>
    /// خزينة التحصيل — لا تظهر إلا مع البيع النقدي؛ وفي الآجل تُجاهَل.
    /// </summary>
    public Choice<string>? Treasury
    {
        get => _treasury;
        set => Set(ref _treasury, value);
    }

    /// <summary>ملخص الضريبة حسب فئتها — يبقى خارج السطر (سبب الإضافة تحت).</summary>
    public string TaxSummary
    {
        get => _taxSummary;
        private set
        {
            if (Set(ref _taxSummary, value)) Raise(nameof(HasTaxSummary));
        }
    }

    public bool HasTaxSummary => _taxSummary.Length > 0;

    public ObservableCollection<SalesInvoiceLine> Lines { get; } = [];

    /// <param name="quotationId">تحويل العرض إلى فاتورة مباشرة — يجب أن يكون مقبولاً ولم يكتمل.</param>
    public SalesInvoiceViewModel(ErpSession session, string? quotationId = null)
    {
        // Choice lists are built once here, so items, customers or warehouses added later appear
        // only after the page is recreated.
        _s = session;
        Treasuries = TreasuryText.Choices(session);
        TaxChoices = TaxText.Choices(session.Sales.VatRate);
        Items = [new Choice<string>(null, Texts.Get("Sale.ChooseItem")),
                 .. session.Sales.SellableItems().Select(i => new Choice<string>(i.Id, i.Id + " — " + Names.Of(i)))];
        Customers = VoucherText.PartyChoices(session, false, PartyRoles.Customer);
        // The first entry has a null value and stands for a sale with no customer; Clear and
        // IsCredit rely on it being at index zero.
        CustomersWithCash = [new Choice<string>(null, Texts.Get("Sale.CashCustomer")), .. Customers];
        Warehouses = [.. session.Sales.Warehouses().Select(w => new Choice<string>(w.Id, Names.Of(w)))];

        // The returned line is discarded; the command only needs the side effect of appending an
        // empty row.
        AddLine = new RelayCommand(() => _ = Add());
        Save = new RelayCommand(() => Attempt(Post));
        New = new RelayCommand(() => { Error = null; Info = null; Clear(); });
        PrintLast = new RelayCommand(() =>
        {
            if (LastDocumentId is null) { Error = Texts.Get("Print.NothingYet"); return; }
            this.PrintDocument(_s, () => PrintBuilder.Invoice(_s, LastDocumentId));
        });

        // Clear must run before the quotation load so the loaded values overwrite defaults rather
        // than being reset by them.
        Clear();

        // Attempt wraps the load, so a quotation with nothing left to convert surfaces as an error
        // while the blank form stays usable.
        if (quotationId is not null) Attempt(() => LoadQuotation(quotationId));
    }

    /// <summary>الأصناف — رمز واسم.</summary>
    public IReadOnlyList<Choice<string>> Items { get; }
    /// <summary>فئات الضريبة المسموح بعرضها.</summary>
    public IReadOnlyList<Choice<TaxCategory>> TaxChoices { get; }

    /// <summary>
    /// العملاء · <strong>الآجل فقط</strong> — في النقدي العميل اختياري.
    /// </summary>
    public IReadOnlyList<Choice<string>> Customers { get; }

    /// <summary>
    /// العملاء مع الخيار الفارغ — حين يكون العميل اختيارياً (نقدي).
    /// </summary>
    public IReadOnlyList<Choice<string>> CustomersWithCash { get; }

    /// <summary>
    /// المخازن — <strong>إلزامي</strong>: لا مخزون دون مخزن (يُخرج الموجودات والكلفة المتوسطة).
    /// </summary>
    public IReadOnlyList<Choice<string>> Warehouses { get; }

    /// <summary>
    /// معدل الضريبة السارية — جزء من العقد (معلومة قبل البيع).
    /// </summary>
    public string VatText => Texts.Format("Sale.Vat",
        (_s.Sales.VatRate * 100m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));

    public RelayCommand AddLine { get; }
    public RelayCommand Save { get; }
    public RelayCommand New { get; }
    public RelayCommand PrintLast { get; }

    public string? LastDocumentId { get; private set; }

    public string DateText { get => _date; set => Set(ref _date, value ?? ""); }

    public string DueText { get => _due; set => Set(ref _due, value ?? ""); }

    public string NetTotal { get => _net; private set => Set(ref _net, value); }

    public string TaxTotal { get => _tax; private set => Set(ref _tax, value); }

    public string GrandTotal { get => _total; private set => Set(ref _total, value); }

    public string CustomerBalance { get => _customerBalance; private set => Set(ref _customerBalance, value); }

    public string QuotationInfo
    {
        get => _quotationInfo;
        private set { if (Set(ref _quotationInfo, value)) Raise(nameof(FromQuotation)); }
    }

    public bool FromQuotation => _quotationInfo.Length > 0;

    private void LoadQuotation(string quotationId)
    {
        var quotation = _s.Quotations.Get(quotationId);
        // Only items with a positive remaining quantity are carried over; a fully delivered
        // quotation throws instead of producing an empty invoice.
        var remaining = _s.Quotations.Convertible(quotationId).Where(i => i.Remaining > 0).ToList();
        if (remaining.Count == 0) throw new DomainException(Texts.Get("Quote.NothingLeft"));

        // الربط قبل تعبئة البنود — الإلغاء يعتمد عليه، والإلغاء يحدث عند كل تغيير بند.
        _quotationId = quotationId;
        DateText = Display.Date(_s.Today);

        // عرض لعميل → فاتورة آجلة لهذا العميل؛ باقي العروض تبقى نقداً وبلا عميل.
        if (quotation.PartnerId is { } customer)
        {
            IsCredit = true;
            // If the quotation's customer is not in the list, the current selection is kept rather
            // than cleared.
            Customer = Customers.FirstOrDefault(c => c.Value == customer) ?? Customer;
        }

        // Existing lines are dropped so the invoice mirrors the quotation exactly; Add then
        // supplies one new line per remaining item.
        Lines.Clear();
        foreach (var item in remaining)
        {
            var line = Add();

            // ضريبة لم يعُد نشطاً تُلغى إلى «بلا ضريبة» صراحةً — فلا تصل فاتورة ضريبةً غير مُعرَّفة.
            line.Item = Items.FirstOrDefault(c => c.Value == item.ItemId) ?? line.Item;
            // A tax value not found among TaxChoices leaves the line's default tax in place.
            line.Tax = TaxChoices.FirstOrDefault(t => t.Value == item.Tax) ?? line.Tax;
            line.QuantityText = item.Remaining.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            line.PriceText = item.UnitPrice.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // الخصم نصيب من الكمية، لا من السعر — فيبقى حكم البائع سارياً كما هو.
            var discount = _s.Currency.Round(item.DiscountPerUnit * item.Remaining);
            line.DiscountText = discount == 0 ? "" : discount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // Totals are refreshed once after all lines are filled.
        Recalculate();

        // ValidUntil is dereferenced with ! on the assumption that an expired quotation always
        // carries an expiry date.
        QuotationInfo = quotation.IsExpiredOn(_s.Today)
            ? Texts.Format("Quote.SourceExpired", quotation.Number, Display.Date(quotation.ValidUntil!.Value))
            : Texts.Format("Quote.Source", quotation.Number, quotation.ValidUntil is { } until ? Display.Date(until) : Texts.Get("Quote.NoExpiry"));
    }

    /// <summary>
    /// نوع الدفع — نقدي أم آجل.
    /// </summary>
    public bool IsCredit
    {
        get => _credit;
        set
        {
            // Set returns false when the value is unchanged, so dependent notifications and
            // customer resets run only on a real switch.
            if (!Set(ref _credit, value)) return;
            Raise(nameof(IsCash));
            Raise(nameof(CustomerChoices));

            // نقدي→آجل يُلغي اختيار «بلا عميل» — وإلا بقي الخيار قابلاً للحفظ فيُقبل كنقدي رغم الآجل.
            if (value && Customer?.Value is null) Customer = null;

            // آجل→نقدي يستعيد «بلا عميل» تلقائيّاً بدل حفظ بلا عميل.
            if (!value && Customer is null) Customer = CustomersWithCash[0];
        }
    }

    /// <summary>
    /// البيع النقدي — المعاكس للآجل، لأن النموذج يفرّع الدفع إلى معارض راديو اثنين.
    /// </summary>
    public bool IsCash
    {
        get => !_credit;
        set => IsCredit = !value;
    }

    /// <summary>
    /// قائمة العملاء مع الخيار الفارغ حين يكون العميل اختيارياً (النقدي).
    /// </summary>
    public IReadOnlyList<Choice<string>> CustomerChoices => _credit ? Customers : CustomersWithCash;

    /// <summary>
    /// العميل (الآجل) — الرصيد الفعلي قبل هذه الفاتورة.
    /// </summary>
    public Choice<string>? Customer
    {
        get => _customer;
        set
        {
            // The balance lookup queries the party statement, so it runs only when the selection
            // actually changes; a null customer shows no balance.
            if (!Set(ref _customer, value)) return;
            var customer = value?.Value;
            CustomerBalance = customer is null ? "" : Texts.Format("Voucher.PartyBalance",
                VoucherText.Side(_s.Queries.PartyStatement(customer, _s.Currency.Code).Closing, _s.Currency.Decimals));
        }
    }

    /// <summary>
    /// المخزن — لا بيع بلا مخزن (يُخرج الموجودات والكلفة).
    /// </summary>
    public Choice<string>? Warehouse
    {
        get => _warehouse;
        set
        {
            if (!Set(ref _warehouse, value)) return;

            // تغيير المخزن يُحدّث الكمية المتاحة لكل بند.
            foreach (var line in Lines) line.RefreshAvailable();
        }
    }

    /// <summary>كمية الصنف المتاحة في المخزن — عون للبائع.</summary>
    internal string AvailableText(string itemId) => _warehouse is null ? ""
        : Texts.Format("Sale.Available", Display.AsQuantity(_s.Kernel.Inventory.QuantityAt(itemId, _warehouse.Value)));

    /// <summary>
    /// سعر الصنف من بطاقته — مصدر واحد يتتبعه كل بند.
    /// </summary>
    internal decimal? Price(string itemId) => _s.Kernel.Inventory.FindItem(itemId)?.SalePrice;

    /// <summary>
    /// يُضيف سطراً جديداً · إلحاق خلفيّ.
    /// </summary>
    public SalesInvoiceLine Add()
    {
        var line = new SalesInvoiceLine(this);
        Lines.Add(line);
        // Renumbering happens after the line joins the collection, since the number likely depends
        // on its position in Lines.
        line.Renumber();
        return line;
    }

    internal void RemoveLine(SalesInvoiceLine line)
    {
        // At least one line always remains, so the grid never becomes empty.
        if (Lines.Count <= 1) return;

        Lines.Remove(line);
        foreach (var current in Lines) current.Renumber();
        Recalculate();
    }

    internal void Recalculate()
    {
        // VatText is raised on every recalculation so a changed session rate is reflected in the
        // label.
        Raise(nameof(VatText));

        var currency = _s.Currency;
        var vat = _s.Sales.VatRate;
        decimal netTotal = 0;

        // المبالغ على ملاحظات السطر — تُحتسَب كما تُحتسَب الفاتورة نفسها (TaxCalculation.Of)؛
        // احتسابها خارج السطر كان يحيد فيما يحتسب الترحيل كيفما كان (خُذ الخصم وحده:
        // لا تحققه في خصم أكبر من المبلغ، وترحيله يأبى — فيُصدَّق لكنه يُحبَط).
        var lines = new List<DocumentLine>();

        foreach (var line in Lines)
        {
            // A line missing an item or holding any unparseable amount is skipped with a blank
            // net, and it adds nothing to the totals.
            if (line.Item?.Value is null || !VoucherText.TryAmount(line.QuantityText, out var quantity)
                || !VoucherText.TryAmount(line.PriceText, out var price) || !VoucherText.TryAmount(line.DiscountText, out var discount))
            {
                line.NetText = "";
                continue;
            }

            // حكم البائع — ضريبة السطر تتبع فئته لا حكم الصنف
            var documented = new DocumentLine(line.Item.Value, quantity, price, DiscountAmount: discount,
                TaxRate: TaxCategories.RateFor(line.Category, vat), TaxCategory: line.Category);

            line.NetText = Display.Money(documented.Net(currency), currency.Decimals);
            netTotal += documented.Net(currency);
            lines.Add(documented);
        }

        // Tax is computed over the whole set of lines at once, not summed per line, so rounding
        // matches the posted document.
        var taxTotal = TaxCalculation.Of(lines, currency);

        NetTotal = VoucherText.Total(netTotal, currency.Decimals);
        TaxTotal = VoucherText.Total(taxTotal, currency.Decimals);
        // The grand total is net plus tax, both already rounded by the currency.
        GrandTotal = VoucherText.Total(netTotal + taxTotal, currency.Decimals);
        TaxSummary = TaxText.Summary(lines, currency, vat);
    }

    private void Clear()
    {
        _quotationId = null;
        QuotationInfo = "";
        DateText = Display.Date(_s.Today);
        DueText = "";
        IsCredit = false;                              // نقدي أصلاً
        Customer = CustomersWithCash[0];   // فارغ = بلا عميل
        Treasury = TreasuryText.Default(_s, Treasuries);
        Warehouse = VoucherText.DefaultWarehouse(Warehouses);

        Lines.Clear();
        Add();
        Recalculate();
    }

    /// <summary>
    /// يرحّل الفاتورة — الحساب التحليلي عند الترحيل.
    /// </summary>
    private void Post()
    {
        var date = VoucherText.Date(DateText);

        var lines = new List<SalesLine>();
        // Empty lines are ignored here, but a partly filled line fails posting with its line
        // number instead of being silently dropped.
        foreach (var line in Lines.Where(l => !l.IsEmpty))
        {
            if (line.Item?.Value is null) throw new DomainException(Texts.Format("Sale.LineItemMissing", line.LineNo));
            if (!VoucherText.TryAmount(line.QuantityText, out var quantity) || !VoucherText.TryAmount(line.PriceText, out var price)
                || !VoucherText.TryAmount(line.DiscountText, out var discount))
                throw new DomainException(Texts.Format("JV.LineAmountInvalid", line.LineNo));

            lines.Add(new SalesLine(line.Item.Value, quantity, price, discount, line.Category));
        }

        (var document, _, var revenue) = SessionCommands.Do(_s,
            _s.Sales.Sell,
            new SalesInvoice(date, _credit ? SalePayment.Credit : SalePayment.Cash,
                Customer?.Value, Warehouse?.Value ?? "", lines, _quotationId,
                // الخزينة للنقد فقط — في الآجل تُجاهَل.
                TreasuryAccount: _credit ? null : Treasury?.Value,
                DueDate: _credit ? VoucherText.OptionalDate(DueText) : null));

        // The quotation link is cleared before Clear so a second save cannot convert the same
        // quotation again.
        _quotationId = null;
        QuotationInfo = "";      // عرضها كظاهر للعرض الذي حُوِّل
        Clear();
        // LastDocumentId is set after Clear, which does not reset it, so Print can still reach the
        // posted invoice.
        LastDocumentId = document.Id;                    // الطباعة من جسرها
        Info = revenue is null ? Texts.Format("Voucher.Posted", document.Number, document.JournalEntryNumber!.Value)
            : Texts.Format("Sale.Posted", document.Number,
                Display.Money(document.Total, _s.Currency.Decimals), document.JournalEntryNumber!.Value, revenue.Number);
    }
}
