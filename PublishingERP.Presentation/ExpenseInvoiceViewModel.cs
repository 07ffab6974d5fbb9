using System.Collections.ObjectModel;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// نموذج <strong>فاتورة مصروف</strong> — كل سطر مدين لحساب مصروف، والضريبة مدينة لضريبة المدخلات،
/// والمقابل دائن للمورد (آجل) أو لخزينة (نقدي)، في قيد واحد عبر <see cref="ExpenseOperations.Expense"/>.
/// </summary>
public sealed class ExpenseInvoiceViewModel : PageViewModel, IPostingForm
{
    private readonly ErpSession _s;
    private bool _credit;
    private Choice<string>? _supplier, _treasury;
    private string _date = "", _description = "", _reference = "", _taxAmount = "";
    private string _net = "0", _total = "0";

    public ExpenseInvoiceViewModel(ErpSession session)
    {
        _s = session;
        Accounts = [.. session.ExpenseInvoices.ExpenseAccounts().Select(a => new Choice<string>(a.Code, $"{a.Code} — {Names.Of(a)}"))];
        Suppliers = VoucherText.PartyChoices(session, false, PartyRoles.Supplier);
        Treasuries = TreasuryText.Choices(session);

        AddLine = new RelayCommand(() => _ = Add());
        Save = new RelayCommand(() => Attempt(Post));
        New = new RelayCommand(() => { Error = null; Info = null; Clear(); });
        Clear();
    }

    public ObservableCollection<ExpenseLineView> Lines { get; } = [];

    /// <summary>حسابات المصروفات القابلة للترحيل.</summary>
    public IReadOnlyList<Choice<string>> Accounts { get; }

    public IReadOnlyList<Choice<string>> Suppliers { get; }

    /// <summary>الخزائن — يُدفع منها المصروف النقدي.</summary>
    public IReadOnlyList<Choice<string>> Treasuries { get; }

    public RelayCommand AddLine { get; }
    public RelayCommand Save { get; }
    public RelayCommand New { get; }

    public string DateText { get => _date; set => Set(ref _date, value ?? ""); }

    /// <summary>بيان المصروف — مطلوب، ويصير بيان القيد.</summary>
    public string Description { get => _description; set => Set(ref _description, value ?? ""); }

    /// <summary>رقم فاتورة المورد أو مرجعها — اختياري.</summary>
    public string Reference { get => _reference; set => Set(ref _reference, value ?? ""); }

    /// <summary>ضريبة المدخلات مبلغاً واحداً للفاتورة كلها — فارغ: بلا ضريبة.</summary>
    public string TaxAmountText
    {
        get => _taxAmount;
        set { if (Set(ref _taxAmount, value ?? "")) Recalculate(); }
    }

    public string NetTotal { get => _net; private set => Set(ref _net, value); }
    public string GrandTotal { get => _total; private set => Set(ref _total, value); }

    /// <summary>آجل على مورد أم نقدي من خزينة — لا الاثنان.</summary>
    public bool IsCredit
    {
        get => _credit;
        set { if (Set(ref _credit, value)) Raise(nameof(IsCash)); }
    }

    public bool IsCash { get => !_credit; set => IsCredit = !value; }

    public Choice<string>? Supplier { get => _supplier; set => Set(ref _supplier, value); }

    public Choice<string>? Treasury { get => _treasury; set => Set(ref _treasury, value); }

    public ExpenseLineView Add()
    {
        var line = new ExpenseLineView(this);
        Lines.Add(line);
        line.Renumber();
        return line;
    }

    internal void RemoveLine(ExpenseLineView line)
    {
        // At least one line always remains.
        if (Lines.Count <= 1) return;
        Lines.Remove(line);
        foreach (var current in Lines) current.Renumber();
        Recalculate();
    }

    /// <summary>The net is the sum of the amounts that read; the total adds the tax as typed.</summary>
    internal void Recalculate()
    {
        var d = _s.Currency.Decimals;
        decimal net = 0;
        foreach (var line in Lines)
            if (VoucherText.TryAmount(line.AmountText, out var amount)) net += amount;
        var tax = VoucherText.TryAmount(TaxAmountText, out var t) ? t : 0m;
        NetTotal = VoucherText.Total(net, d);
        GrandTotal = VoucherText.Total(net + tax, d);
    }

    private void Clear()
    {
        DateText = Display.Date(_s.Today);
        Description = "";
        Reference = "";
        TaxAmountText = "";
        IsCredit = false;
        Supplier = Suppliers.FirstOrDefault();
        Treasury = TreasuryText.Default(_s, Treasuries);
        Lines.Clear();
        Add();
        Recalculate();
    }

    private void Post()
    {
        var date = VoucherText.Date(DateText);
        var lines = new List<ExpenseLine>();
        // Empty lines are ignored; a partly filled one is refused with its number.
        foreach (var line in Lines.Where(l => !l.IsEmpty))
        {
            if (!VoucherText.TryAmount(line.AmountText, out var amount))
                throw new DomainException(Texts.Format("JV.LineAmountInvalid", line.LineNo));
            lines.Add(new ExpenseLine(line.Account?.Value ?? "", amount, line.Description));
        }
        if (!VoucherText.TryAmount(TaxAmountText, out var tax))
            throw new DomainException(Texts.Get("Voucher.AmountInvalid"));

        var (document, entry) = SessionCommands.Do(_s, _s.ExpenseInvoices.Expense,
            new ExpenseInvoice(date, Description, lines, tax,
                SupplierCode: _credit ? Supplier?.Value : null,
                TreasuryAccount: _credit ? null : Treasury?.Value,
                Reference: Reference));

        Clear();
        Info = Texts.Format("Voucher.Posted", document.Number!, entry.Number);
    }
}
