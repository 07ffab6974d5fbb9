/*
 * Drives the purchase-invoice screen: it holds the header choices (date, due date, reference, cash
 * or credit, supplier, treasury, warehouse) and a list of editable lines, and recomputes the
 * totals as the lines change. Lines can be filled from an open purchase order through OrderId, or
 * from a receiving count through UseCount. UseCount first selects the count's order and then
 * replaces the lines with the counted quantities. Save builds a PurchaseInvoice from the screen
 * and passes it to the session's Purchases.Buy. Clear resets the screen to a single blank line; it
 * runs on construction, on New and after each successful post.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using PublishingERP.Application;
using PublishingERP.Domain;
using static PublishingERP.Presentation.Display;
using static PublishingERP.Presentation.Texts;
using static PublishingERP.Presentation.VoucherText;

namespace PublishingERP.Presentation;

/// <summary>The purchase-invoice screen.</summary>
public sealed class PurchaseInvoiceViewModel : PageViewModel, IPostingForm
{
    private readonly ErpSession _s;

    /// <summary>
    /// Every choice list is built once here and must exist before the final Clear, which picks the
    /// default treasury and warehouse from Treasuries and Warehouses.
    /// </summary>
    public PurchaseInvoiceViewModel(ErpSession session)
    {
        _s = session;
        Treasuries = TreasuryText.Choices(session);
        TaxChoices = TaxText.Choices(session.Purchases.VatRate);
        // The first entry carries a null value as a prompt, and Recalculate leaves out any line
        // whose item value is null.
        Items = [new(null, Texts.Get("Sale.ChooseItem")), .. session.Purchases.PurchasableItems().Select(i => new Choice<string>(i.Id, i.Id + " — " + Names.Of(i)))];
        Suppliers = PartyChoices(session, false, PartyRoles.Supplier);
        SuppliersWithCash = [new(null, Texts.Get("Purchase.NoSupplier")), .. Suppliers];
        Warehouses = [.. session.Purchases.Warehouses().Select(w => new Choice<string>(w.Id, Names.Of(w)))];
        AddLine = new(() => Add());
        Save = new(() => Attempt(Post));
        New = new(() => { Error = null; Info = null; Clear(); });
        PrintLast = new(() =>
        {
            // LastDocumentId is set only by a successful Post, so before any posting this shows an
            // error instead of printing.
            if (LastDocumentId is null) { Error = Texts.Get("Print.NothingYet"); return; }
            this.PrintDocument(_s, () => PrintBuilder.Purchase(_s, LastDocumentId));
        });
        Clear();
    }

    public ObservableCollection<PurchaseInvoiceLine> Lines { get; } = new();

    public IReadOnlyList<Choice<string>> Items { get; }
    public IReadOnlyList<Choice<TaxCategory>> TaxChoices { get; }

    private Choice<string>? _treasury;
    private string _taxSummary = "";

    public IReadOnlyList<Choice<string>> Treasuries { get; private set; } = [];
    public Choice<string>? Treasury { get => _treasury; set => Set(ref _treasury, value); }

    public string TaxSummary
    {
        get => _taxSummary;
        // HasTaxSummary is derived from the field, so it is raised only when the summary text
        // actually changed.
        private set { if (Set(ref _taxSummary, value)) Raise(nameof(HasTaxSummary)); }
    }

    public bool HasTaxSummary => _taxSummary.Length > 0;

    /// <summary>Every supplier: on credit a purchase carries a payable, so one may be named.</summary>
    public IReadOnlyList<Choice<string>> Suppliers { get; }

    /// <summary>For cash only there is no supplier on the alternative.</summary>
    public IReadOnlyList<Choice<string>> SuppliersWithCash { get; }

    public IReadOnlyList<Choice<string>> Warehouses { get; }
    /// <summary>
    /// The rate is held as a fraction and shown as a percentage with trailing zeros trimmed: 0.14
    /// shows as "14" and 0.125 as "12.5".
    /// </summary>
    public string VatText => Texts.Format("Purchase.Vat", (_s.Purchases.VatRate * 100).ToString("0.##", CultureInfo.InvariantCulture));

    public RelayCommand AddLine { get; }
    public RelayCommand Save { get; }
    public RelayCommand New { get; }
    public RelayCommand PrintLast { get; }
    public string? LastDocumentId { get; private set; }

    private string _date = "", _due = "", _reference = "";
    private string _net = "0", _tax = "0", _total = "0", _supplierBalance = "";
    private bool _credit = true;

    public string DueText { get => _due; set => Set(ref _due, value ?? ""); }
    public string DateText { get => _date; set => Set(ref _date, value ?? ""); }
    public string Reference { get => _reference; set => Set(ref _reference, value ?? ""); }
    public string NetTotal { get => _net; private set => Set(ref _net, value); }
    public string TaxTotal { get => _tax; private set => Set(ref _tax, value); }
    public string GrandTotal { get => _total; private set => Set(ref _total, value); }
    public string SupplierBalance { get => _supplierBalance; private set => Set(ref _supplierBalance, value); }

    public bool IsCredit
    {
        get => _credit;
        set
        {
            // An unchanged value does nothing; otherwise IsCash and SupplierChoices are raised
            // because both are derived from this flag.
            if (!Set(ref _credit, value)) return;
            Raise(nameof(IsCash));
            Raise(nameof(SupplierChoices));
            // Switching to credit drops the null "no supplier" entry, which is not in Suppliers.
            // Switching to cash with no supplier selects SuppliersWithCash[0], which is that
            // entry.
            if (value) { if (Supplier?.Value is null) Supplier = null; } else Supplier ??= SuppliersWithCash[0];
        }
    }

    public bool IsCash { get => !_credit; set => IsCredit = !value; }
    public IReadOnlyList<Choice<string>> SupplierChoices => _credit ? Suppliers : SuppliersWithCash;

    private Choice<string>? _supplier;
    public Choice<string>? Supplier
    {
        get => _supplier;
        set
        {
            if (!Set(ref _supplier, value)) return;
            var code = value?.Value;
            // The balance is the closing amount of the supplier's statement in the session
            // currency, and it is cleared for a null value, including the "no supplier" entry.
            SupplierBalance = code is null ? "" :
                Texts.Format("Voucher.PartyBalance", Side(_s.Queries.PartyStatement(code, _s.Currency.Code).Closing, _s.Currency.Decimals));
        }
    }

    public IReadOnlyList<Choice<string>> Orders { get; private set; } = [];

    private string? _order;
    public string? OrderId
    {
        get => _order;
        set
        {
            // An unchanged value or a null value (the "no order" entry) leaves the lines as they
            // are. An id with no matching document or order row is stored, but nothing is loaded.
            if (!Set(ref _order, value) || value is null) return;
            var order = _s.Kernel.Documents.Find(value);
            var row = _s.PurchaseOrders.Orders().FirstOrDefault(o => o.DocumentId == value);
            if (order is null || row is null) return;
            // A purchase order is a supplier's delivery, so the supplier comes with it.
            IsCredit = true;
            Supplier = Suppliers.FirstOrDefault(x => x.Value == row.SupplierCode) ?? Supplier;
            // Loading an order discards every line already typed.
            Lines.Clear();
            foreach (var (itemId, ordered, received, cost) in _s.PurchaseOrders.Remaining(order))
            {
                // Only the outstanding quantity is brought in: an item ordered 10 with 4 received
                // gives a line of 6, and a fully received item is skipped.
                if (ordered - received <= 0) continue;
                var draft = Add();
                draft.Item = draft.Items.FirstOrDefault(i => i.Value == itemId);
                draft.QuantityText = (ordered - received).ToString("0.###", CultureInfo.InvariantCulture);
                draft.CostText = cost.ToString(CultureInfo.InvariantCulture);
            }
            // The screen always keeps at least one line, even when nothing is outstanding.
            if (Lines.Count == 0) Add();
            Recalculate();
        }
    }

    private string? _count;

    /// <summary>The document counting was done on, or <c>null</c>.</summary>
    public string? CountId => _count;

    public bool HasCount => _count is not null;

    /// <summary>
    /// Empty when no count is set or its document cannot be found.
    /// </summary>
    public string CountText =>
        _count is not null && _s.Kernel.Documents.Find(_count) is { } c
            ? Texts.Format("Rcv.OnCount", Isolate(c.Number), Names.Location(_s, c.LocationId ?? ""))
            : "";

    /// <summary>
    /// Brings in the quantities counted on a receiving count, as the invoice against the
    /// receiving note.
    /// </summary>
    public void UseCount(string countId) => Attempt(() => ApplyCount(countId));

    /// <summary>
    /// Setting OrderId first brings in the order's supplier and credit mode. The lines it loads are
    /// then cleared and rebuilt from the count, keeping only items with a sound quantity above
    /// zero.
    /// </summary>
    private void ApplyCount(string countId)
    {
        var count = _s.Kernel.Documents.Get(countId);
        // A count already turned into an invoice may not be turned into a second one,
        // or the stock would come in twice.
        if (_s.Warehouse.PostingOf(count) is { } posted)
            throw new PublishingERP.Domain.DomainException(Texts.Format("Rcv.CountPosted", Isolate(count.Number), Isolate(posted.Number)));
        // A count with no order behind it is refused, since costs are taken from that order.
        var order = _s.Warehouse.OrderOf(count) ?? throw new PublishingERP.Domain.DomainException(Texts.Get("Print.NotPosted"));
        OrderId = order.Id;
        Warehouse = Warehouses.FirstOrDefault(w => string.Equals(w.Value, count.LocationId, StringComparison.OrdinalIgnoreCase)) ?? Warehouse;
        Lines.Clear();
        // Item ids are matched ignoring case. ToDictionary throws if Remaining lists the same item
        // twice.
        var orderCost = _s.PurchaseOrders.Remaining(order).ToDictionary(r => r.Item1, r => r.Item4, StringComparer.OrdinalIgnoreCase);
        foreach (var line in WarehouseOperations.LinesOf(count).Where(l => l.Sound > 0))
        {
            var draft = Add();
            draft.Item = draft.Items.FirstOrDefault(i => string.Equals(i.Value, line.ItemId, StringComparison.OrdinalIgnoreCase));
            draft.QuantityText = line.Sound.ToString("0.###", CultureInfo.InvariantCulture);
            // A counted item that is not on the order gets a cost of 0.
            draft.CostText = (orderCost.GetValueOrDefault(line.ItemId)).ToString(CultureInfo.InvariantCulture);
        }
        if (Lines.Count == 0) Add();
        // The count id is stored only after the lines are built, and Post sends it with the
        // invoice.
        _count = count.Id;
        Raise(nameof(CountId)); Raise(nameof(HasCount)); Raise(nameof(CountText));
        Recalculate();
    }

    private Choice<string>? _warehouse;

    /// <summary>The warehouse a purchase comes into.</summary>
    public Choice<string>? Warehouse
    {
        get => _warehouse;
        set
        {
            if (!Set(ref _warehouse, value)) return;
            // On-hand quantities depend on the warehouse, so each line is told to refresh.
            foreach (var line in Lines) line.RefreshOnHand();
        }
    }

    /// <summary>
    /// Empty when no warehouse is chosen; otherwise it shows the item's quantity at that warehouse.
    /// </summary>
    internal string OnHandText(string itemId) =>
        _warehouse is null ? ""
            : Texts.Format("Purchase.OnHand", Display.AsQuantity(_s.Kernel.Inventory.QuantityAt(itemId, _warehouse.Value)));

    /// <summary>Adds a line at the end.</summary>
    public PurchaseInvoiceLine Add()
    {
        var row = new PurchaseInvoiceLine(this);
        Lines.Add(row);
        // The line is numbered after it joins Lines, and it is returned so callers can fill it in.
        row.Renumber();
        return row;
    }

    internal void RemoveLine(PurchaseInvoiceLine line)
    {
        // The last remaining line cannot be removed. After a removal every line is renumbered and
        // the totals are recomputed.
        if (Lines.Count <= 1) return;
        Lines.Remove(line);
        foreach (var l in Lines) l.Renumber();
        Recalculate();
    }

    internal void Recalculate()
    {
        Raise(nameof(VatText));
        var currency = _s.Currency;
        var vat = _s.Purchases.VatRate;
        decimal net = 0;
        var lines = new List<DocumentLine>();
        foreach (var line in Lines)
        {
            // A line with no item, or with a quantity, cost or discount that does not parse, gets
            // an empty net and is left out of every total.
            if (line.Item?.Value is null || !TryAmount(line.QuantityText, out var qty)
                || !TryAmount(line.CostText, out var cost) || !TryAmount(line.DiscountText, out var discount))
            { line.NetText = ""; continue; }
            // Each line's tax rate comes from its own tax category applied to the session VAT
            // rate.
            var l = new DocumentLine(line.Item.Value, qty, cost, discount, TaxCategories.RateFor(line.Category, vat), line.Category);
            line.NetText = Money(l.Net(currency), currency.Decimals);
            net += l.Net(currency);
            lines.Add(l);
        }
        // Tax is computed once over all valid lines rather than summed from per-line amounts; the
        // grand total is net plus that tax.
        var tax = TaxCalculation.Of(lines, currency);
        NetTotal = Total(net, currency.Decimals);
        TaxTotal = Total(tax, currency.Decimals);
        GrandTotal = Total(net + tax, currency.Decimals);
        TaxSummary = TaxText.Summary(lines, currency, vat);
    }

    private void Clear()
    {
        DueText = "";
        DateText = Display.Date(_s.Today);
        Reference = "";
        // Credit is set before the supplier is cleared, so the null supplier is not replaced by
        // the cash "no supplier" entry.
        IsCredit = true;
        Supplier = null;
        Treasury = TreasuryText.Default(_s, Treasuries);
        Warehouse = DefaultWarehouse(Warehouses);
        // Only incomplete orders are offered, after a null "no order" entry.
        Orders = [new(null, Texts.Get("Purchase.NoOrder")),
            .. _s.PurchaseOrders.Orders().Where(o => !o.IsComplete)
                .Select(o => new Choice<string>(o.DocumentId, Texts.Format("Purchase.OrderChoice", Isolate(o.Number), PartyName(_s, o.SupplierCode), Money(o.Remaining, 0))))];
        // The fields are assigned directly so that OrderId's setter does not look up an order or
        // load lines.
        Raise(nameof(Orders)); _order = null; Raise(nameof(OrderId));
        _count = null; Raise(nameof(CountId)); Raise(nameof(HasCount)); Raise(nameof(CountText));
        Lines.Clear();
        Add();
        Recalculate();
    }

    private void Post()
    {
        var date = Date(DateText);
        var drafts = new List<PurchaseLine>();
        // Lines that are IsEmpty are skipped. Any other line must have an item and parsable
        // amounts, or posting stops with an error naming its line number.
        foreach (var line in Lines.Where(l => !l.IsEmpty))
        {
            if (line.Item?.Value is null) throw new DomainException(Texts.Format("Sale.LineItemMissing", line.LineNo));
            if (!TryAmount(line.QuantityText, out var qty) || !TryAmount(line.CostText, out var cost) || !TryAmount(line.DiscountText, out var discount))
                throw new DomainException(Texts.Format("JV.LineAmountInvalid", line.LineNo));
            drafts.Add(new PurchaseLine(line.Item.Value, qty, cost, discount, line.Category));
        }
        // A cash purchase sends the treasury account and no due date; a credit purchase sends the
        // optional due date and no treasury account. A missing warehouse is sent as an empty
        // string.
        var (document, entry) = _s.Do(_s.Purchases.Buy, new PurchaseInvoice(
            date, IsCredit ? PurchasePayment.Credit : PurchasePayment.Cash, Supplier?.Value,
            Warehouse?.Value ?? "", drafts,
            Reference: Reference, OrderId: OrderId,
            TreasuryAccount: IsCredit ? null : Treasury?.Value,
            DueDate: IsCredit ? OptionalDate(DueText) : null,
            CountId: _count));

        // The total is read from the posted document before Clear resets the screen.
        // LastDocumentId survives Clear, so PrintLast can print this invoice.
        var billed = document.Total;
        Clear();
        LastDocumentId = document.Id;
        Info = Texts.Format("Purchase.Posted", document.Number, Money(billed, _s.Currency.Decimals), entry.Number);
    }
}
