using System.Collections.ObjectModel;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// نموذج <strong>عرض سعر</strong> — يعرض على العميل أصنافاً بأسعار وخصم وضريبة كما تفعل فاتورة البيع،
/// ولا يمسّ المخزون ولا القيود؛ سجل العروض يحوّله لاحقاً إلى فاتورة.
/// </summary>
public sealed class QuotationViewModel : PageViewModel, IPostingForm
{
    private readonly ErpSession _s;
    private Choice<string>? _customer;
    private string _date = "", _validUntil = "";
    private string _net = "0", _tax = "0", _total = "0", _taxSummary = "";

    public QuotationViewModel(ErpSession session)
    {
        // The choice lists are built once, like the sales form's.
        _s = session;
        TaxChoices = TaxText.Choices(session.Quotations.VatRate);
        Items = [new Choice<string>(null, Texts.Get("Sale.ChooseItem")),
                 .. session.Sales.SellableItems().Select(i => new Choice<string>(i.Id, i.Id + " — " + Names.Of(i)))];
        // The first entry has a null value: a quotation to no named customer.
        Customers = [new Choice<string>(null, Texts.Get("Quote.NoCustomer")),
                     .. VoucherText.PartyChoices(session, false, PartyRoles.Customer)];

        AddLine = new RelayCommand(() => _ = Add());
        Save = new RelayCommand(() => Attempt(Post));
        New = new RelayCommand(() => { Error = null; Info = null; Clear(); });
        PrintLast = new RelayCommand(() =>
        {
            if (LastDocumentId is null) { Error = Texts.Get("Print.NothingYet"); return; }
            PrintDocument(_s, () => PrintBuilder.Quotation(_s, LastDocumentId));
        });
        Clear();
    }

    public ObservableCollection<QuotationLineView> Lines { get; } = [];

    /// <summary>الأصناف — رمز واسم.</summary>
    public IReadOnlyList<Choice<string>> Items { get; }

    public IReadOnlyList<Choice<TaxCategory>> TaxChoices { get; }

    /// <summary>العملاء مع الخيار الفارغ — العرض قد لا يُسمّي عميلاً.</summary>
    public IReadOnlyList<Choice<string>> Customers { get; }

    public Choice<string>? Customer { get => _customer; set => Set(ref _customer, value); }

    public string VatText => Texts.Format("Sale.Vat",
        (_s.Quotations.VatRate * 100m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));

    public RelayCommand AddLine { get; }
    public RelayCommand Save { get; }
    public RelayCommand New { get; }
    public RelayCommand PrintLast { get; }

    public string? LastDocumentId { get; private set; }

    public string DateText { get => _date; set => Set(ref _date, value ?? ""); }

    /// <summary>آخر يوم يسري فيه العرض — فارغ: بلا انتهاء.</summary>
    public string ValidUntilText { get => _validUntil; set => Set(ref _validUntil, value ?? ""); }

    public string NetTotal { get => _net; private set => Set(ref _net, value); }
    public string TaxTotal { get => _tax; private set => Set(ref _tax, value); }
    public string GrandTotal { get => _total; private set => Set(ref _total, value); }

    /// <summary>ملخص الضريبة حسب فئتها، كما في فاتورة البيع.</summary>
    public string TaxSummary
    {
        get => _taxSummary;
        private set { if (Set(ref _taxSummary, value)) Raise(nameof(HasTaxSummary)); }
    }

    public bool HasTaxSummary => _taxSummary.Length > 0;

    internal decimal? Price(string itemId) => _s.Kernel.Inventory.FindItem(itemId)?.SalePrice;

    public QuotationLineView Add()
    {
        var line = new QuotationLineView(this);
        Lines.Add(line);
        line.Renumber();
        return line;
    }

    internal void RemoveLine(QuotationLineView line)
    {
        // At least one line always remains.
        if (Lines.Count <= 1) return;
        Lines.Remove(line);
        foreach (var current in Lines) current.Renumber();
        Recalculate();
    }

    /// <summary>
    /// The totals as the quotation will carry them: each line a <see cref="DocumentLine"/>, the tax
    /// over all lines at once (<see cref="TaxCalculation.Of"/>); an incomplete line adds nothing.
    /// </summary>
    internal void Recalculate()
    {
        var currency = _s.Currency;
        var vat = _s.Quotations.VatRate;
        decimal netTotal = 0;
        var lines = new List<DocumentLine>();
        foreach (var line in Lines)
        {
            if (line.Item?.Value is null || !VoucherText.TryAmount(line.QuantityText, out var quantity)
                || !VoucherText.TryAmount(line.PriceText, out var price) || !VoucherText.TryAmount(line.DiscountText, out var discount))
            {
                line.NetText = "";
                continue;
            }

            var documented = new DocumentLine(line.Item.Value, quantity, price, discount,
                TaxCategories.RateFor(line.Category, vat), line.Category);
            line.NetText = Display.Money(documented.Net(currency), currency.Decimals);
            netTotal += documented.Net(currency);
            lines.Add(documented);
        }

        var taxTotal = TaxCalculation.Of(lines, currency);
        NetTotal = VoucherText.Total(netTotal, currency.Decimals);
        TaxTotal = VoucherText.Total(taxTotal, currency.Decimals);
        GrandTotal = VoucherText.Total(netTotal + taxTotal, currency.Decimals);
        TaxSummary = TaxText.Summary(lines, currency, vat);
    }

    private void Clear()
    {
        DateText = Display.Date(_s.Today);
        ValidUntilText = "";
        Customer = Customers[0];
        Lines.Clear();
        Add();
        Recalculate();
    }

    /// <summary>يعتمد العرض ويرقّمه عبر <see cref="QuotationOperations.Quote"/>.</summary>
    private void Post()
    {
        var date = VoucherText.Date(DateText);
        var lines = new List<QuotationLine>();
        // Empty lines are ignored; a partly filled one is refused with its number.
        foreach (var line in Lines.Where(l => !l.IsEmpty))
        {
            if (line.Item?.Value is null) throw new DomainException(Texts.Format("Sale.LineItemMissing", line.LineNo));
            if (!VoucherText.TryAmount(line.QuantityText, out var quantity) || !VoucherText.TryAmount(line.PriceText, out var price)
                || !VoucherText.TryAmount(line.DiscountText, out var discount))
                throw new DomainException(Texts.Format("JV.LineAmountInvalid", line.LineNo));
            lines.Add(new QuotationLine(line.Item.Value, quantity, price, discount, line.Category));
        }

        var document = SessionCommands.Do(_s, _s.Quotations.Quote,
            new Quotation(date, Customer?.Value ?? "", VoucherText.OptionalDate(ValidUntilText), lines));

        Clear();
        // Set after Clear, which does not reset it, so the quotation just saved can be printed.
        LastDocumentId = document.Id;
        Info = Texts.Format("Quote.Saved", document.Number!, Display.Money(document.Total, _s.Currency.Decimals));
    }
}
