/*
 * Builds a sales return against one invoice. The user picks an invoice that still has something
 * returnable and types a quantity per line, and the totals preview updates as they type. Each line
 * view calls its owner's Recalculate when its quantity changes. Recalculate sends the positive
 * parsed quantities to PreviewReturn and writes the net back onto each line. Post checks the input
 * and submits the return through SessionCommands. It then keeps the new document's id for printing
 * and reloads the invoice list, which resets the selection and the lines.
 */
using PublishingERP.Domain;
using PublishingERP.Application;
using System.Collections.ObjectModel;
using System.Linq;

namespace PublishingERP.Presentation;

/// <summary>One invoice line in a return - how much of it may still come back.</summary>
public sealed class SalesReturnLineView : ObservableObject
{
    /// <summary>
    /// Back-reference so that editing a quantity can trigger the owner's recalculation.
    /// </summary>
    private readonly SalesReturnViewModel _owner;
    private string _qty = "", _net = "";

    internal SalesReturnLineView(SalesReturnViewModel owner, ReturnableItem item, string name)
    {
        _owner = owner;
        Item = item;
        Name = name;
    }

    public ReturnableItem Item { get; }
    public string Name { get; }

    private static string Q(decimal q) => Display.AsQuantity(q);

    public string Sold => Q(Item.Sold);
    /// <summary>
    /// A zero returned quantity shows as an empty cell rather than "0".
    /// </summary>
    public string Returned => Item.Returned == 0 ? "" : Q(Item.Returned);
    public string Remaining => Q(Item.Remaining);

    /// <summary>Blank means "not coming back" - never an error.</summary>
    public string QuantityText
    {
        get => _qty;
        // Recalculate runs only when Set reports an actual change.
        set { if (Set(ref _qty, value ?? "")) _owner.Recalculate(); }
    }

    /// <summary>For this line alone, shown so what is coming back is visible row by row.</summary>
    public string NetText
    {
        get => _net;
        internal set => Set(ref _net, value);
    }
}

/// <summary>
/// Goods coming back as a separate, reasoned document tied to one invoice.
/// </summary>
public sealed class SalesReturnViewModel : PageViewModel
{
    private readonly ErpSession _s;

    public IReadOnlyList<Choice<string>> Invoices { get; private set; } = Array.Empty<Choice<string>>();
    public ObservableCollection<SalesReturnLineView> Lines { get; } = [];

    private Choice<string>? _invoice;

    public SalesReturnViewModel(ErpSession session)
    {
        _s = session;

        Save = new RelayCommand(() => Attempt(Post));
        PrintLast = new RelayCommand(() =>
        {
            // LastDocumentId is set only by Post, so nothing can be printed until a return has
            // been posted here.
            if (LastDocumentId is null) { Error = Texts.Get("Print.NothingYet"); return; }
            this.PrintDocument(_s, () => PrintBuilder.Invoice(_s, LastDocumentId), false);
        });

        DateText = Display.Date(session.Today);
        LoadInvoices();
    }

    public RelayCommand Save { get; }
    public RelayCommand PrintLast { get; }

    public string? LastDocumentId { get; private set; }

    private string _date = "", _reason = "";
    private string _net = "0", _tax = "0", _total = "0", _invoiceInfo = "";

    public string DateText { get => _date; set => Set(ref _date, value ?? ""); }
    public string Reason { get => _reason; set => Set(ref _reason, value ?? ""); }

    public string NetTotal { get => _net; private set => Set(ref _net, value); }
    public string TaxTotal { get => _tax; private set => Set(ref _tax, value); }
    public string GrandTotal { get => _total; private set => Set(ref _total, value); }
    public string InvoiceInfo { get => _invoiceInfo; private set => Set(ref _invoiceInfo, value); }

    public Choice<string>? Invoice
    {
        get => _invoice;
        set
        {
            // If the same choice is selected again, Set reports no change, so the quantities
            // already typed are kept.
            if (!Set(ref _invoice, value)) return;
            // Everything is cleared first, so the placeholder choice, whose value is null, leaves
            // no lines and zero totals.
            Lines.Clear();
            InvoiceInfo = "";
            var id = value?.Value;
            if (id is not null)
            {
                var doc = _s.Kernel.Documents.Get(id);
                // The invoice row's payment kind picks the text keys for both the payment label
                // and the refund note.
                var invoice = _s.Sales.Invoices(_s.Kernel.Ledger).First(r => r.DocumentId == id);
                InvoiceInfo = Texts.Format("Return.InvoiceInfo",
                    Texts.Get("Sale.Payment." + invoice.Payment), Display.Money(doc.Total, _s.Currency.Decimals),
                    Texts.Get("Return.Refund." + invoice.Payment));

                foreach (var item in _s.Sales.Returnable(id))
                    Lines.Add(new SalesReturnLineView(this, item, Names.Item(_s, item.ItemId)));
            }
            Recalculate();
        }
    }

    private void LoadInvoices()
    {
        // A placeholder with a null value comes first. After it, only invoices with at least one
        // item whose Remaining is above zero are listed, so a fully returned invoice drops out.
        // Each label reads number, customer (or the cash-customer text), then date.
        Invoices = new[] { new Choice<string>(null, Texts.Get("Return.ChooseInvoice")) }
            .Concat(_s.Sales.Invoices(_s.Kernel.Ledger)
                .Where(r => _s.Sales.Returnable(r.DocumentId).Any(x => x.Remaining > 0))
                .Select(r => new Choice<string>(r.DocumentId,
                    r.Number + " — " + (r.CustomerCode is null ? Texts.Get("Sale.CashCustomer") : VoucherText.PartyName(_s, r.CustomerCode))
                    + " — " + Display.Date(r.Date))))
            .ToList();
        // Invoices is assigned directly rather than through Set, so the change has to be announced
        // by hand.
        Raise(nameof(Invoices));
        // Selecting the placeholder clears the lines and zeroes the totals, which resets the form
        // after a post.
        Invoice = Invoices[0];
    }

    internal void Recalculate()
    {
        var currency = _s.Currency;
        decimal net = 0, tax = 0;

        if (_invoice?.Value is { } invoiceId)
        {
            var quantities = new List<(string ItemId, decimal Quantity)>();
            foreach (var l in Lines)
            {
                // Every line's net is cleared first, so a line left out of the preview shows
                // blank.
                l.NetText = "";
                // Blank, unreadable, zero or negative quantities are simply left out of the
                // preview; only Post reports unreadable input.
                if (VoucherText.TryAmount(l.QuantityText, out var q) && q > 0) quantities.Add((l.Item.ItemId, q));
            }

            var result = _s.Sales.PreviewReturn(invoiceId, quantities);
            foreach (var line in result.Lines)
                Lines.First(l => l.Item.ItemId == line.ItemId).NetText = Display.Money(line.Net(currency), currency.Decimals);

            // The totals come from the preview itself, not from adding up the line texts.
            net = result.Net;
            tax = result.Tax;
        }

        NetTotal = VoucherText.Total(net, currency.Decimals);
        TaxTotal = VoucherText.Total(tax, currency.Decimals);
        // The grand total is net plus tax; for example, 100 net and 15 tax show 115.
        GrandTotal = VoucherText.Total(net + tax, currency.Decimals);
    }

    private void Post()
    {
        // The placeholder's value is null, so posting without choosing an invoice fails here.
        if (_invoice?.Value is not { } invoiceId)
            throw new DomainException(Texts.Get("Return.ChooseInvoice"));

        var date = VoucherText.Date(DateText);

        var items = new List<SalesReturnLine>();
        // Blank lines are skipped, but any non-blank quantity must parse, otherwise the whole post
        // stops.
        foreach (var l in Lines.Where(l => l.QuantityText.Trim().Length > 0))
        {
            if (!VoucherText.TryAmount(l.QuantityText, out var q))
                throw new DomainException(Texts.Get("Voucher.AmountInvalid"));
            items.Add(new SalesReturnLine(l.Item.ItemId, q));
        }

        // SessionCommands.Do runs the sales Return operation with the request and the ledger, and
        // gives back the return document and the original sale, among other results.
        var (doc, sale, revenue) = SessionCommands.Do(
            _s, _s.Sales.Return,
            new SalesReturn(date, invoiceId, items, Reason),
            _s.Kernel.Ledger);

        LastDocumentId = doc.Id;
        // The reason is cleared but the date is kept; LoadInvoices then resets the invoice choice
        // and the lines.
        Reason = "";
        LoadInvoices();
        // The confirmation shows the return's number and total together with the number of the
        // sale it reverses.
        Info = Texts.Format("Return.Posted", doc.Number, Display.Money(doc.Total, _s.Currency.Decimals), sale.Number);
    }
}
