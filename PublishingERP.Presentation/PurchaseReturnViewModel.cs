/*
 * Lets a user return goods against a posted supplier invoice: pick an invoice that still has
 * quantity left to return, enter quantities per item, see previewed net, tax and total, then post.
 * Setting Invoice rebuilds Lines from the invoice's returnable items and recalculates. Recalculate
 * asks the purchases service for a preview of the entered quantities and writes each line's net
 * and the totals back. Posting sends the return through SessionCommands, then reloads the invoice
 * list, which resets the choice to the placeholder and clears the lines.
 */
namespace PublishingERP.Presentation;

using System.Collections.ObjectModel;
using PublishingERP.Application;
using PublishingERP.Domain;

/// <summary>
/// Returns to a supplier: choose a posted invoice, enter quantities, post.
/// </summary>
public sealed class PurchaseReturnViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private Choice<string>? _invoice;
    private string _date = "";
    private string _reason = "";
    private string _net = "0";
    private string _tax = "0";
    private string _total = "0";
    private string _invoiceInfo = "";

    /// <summary>
    /// The commands are created before LoadInvoices runs, because that call selects the placeholder
    /// invoice and triggers the setter's recalculation.
    /// </summary>
    public PurchaseReturnViewModel(ErpSession session)
    {
        _s = session;
        Save = new RelayCommand(() => Attempt(Post));
        PrintLast = new RelayCommand(() =>
        {
            if (LastDocumentId is null)
            {
                Error = Texts.Get("Print.NothingYet");
                return;
            }

            this.PrintDocument(_s, () => PrintBuilder.Purchase(_s, LastDocumentId));
        });
        DateText = Display.Date(session.Today);
        LoadInvoices();
    }

    public RelayCommand Save { get; }

    public RelayCommand PrintLast { get; }

    public string? LastDocumentId { get; private set; }

    public IReadOnlyList<Choice<string>> Invoices { get; private set; } = Array.Empty<Choice<string>>();

    public ObservableCollection<PurchaseReturnLineView> Lines { get; } = new();

    public string DateText
    {
        get => _date;
        set => Set(ref _date, value ?? "");
    }

    public string Reason
    {
        get => _reason;
        set => Set(ref _reason, value ?? "");
    }

    public string NetTotal
    {
        get => _net;
        private set => Set(ref _net, value);
    }

    public string TaxTotal
    {
        get => _tax;
        private set => Set(ref _tax, value);
    }

    public string GrandTotal
    {
        get => _total;
        private set => Set(ref _total, value);
    }

    public string InvoiceInfo
    {
        get => _invoiceInfo;
        private set => Set(ref _invoiceInfo, value);
    }

    public Choice<string>? Invoice
    {
        get => _invoice;
        set
        {
            // Set returns false for an unchanged value, so choosing the same invoice again keeps
            // the quantities already entered.
            if (!Set(ref _invoice, value))
            {
                return;
            }

            Lines.Clear();
            InvoiceInfo = "";
            var id = value?.Value;
            if (id is not null)
            {
                var document = _s.Kernel.Documents.Get(id);
                // First throws when the id is not among the ledger's invoices; the ids offered
                // come from this same query.
                var row = _s.Purchases.Invoices(_s.Kernel.Ledger).First(r => r.DocumentId == id);
                InvoiceInfo = Texts.Format(
                    "Purchase.ReturnInfo",
                    Texts.Get("Purchase.Payment." + row.Payment),
                    Display.Money(document.Total, _s.Currency.Decimals),
                    Texts.Get("Purchase.Refund." + row.Payment));
                foreach (var line in _s.Purchases.Returnable(id))
                {
                    Lines.Add(new PurchaseReturnLineView(this, line, Names.Item(_s, line.ItemId)));
                }
            }

            // This also runs for the placeholder, so the totals go back to zero.
            Recalculate();
        }
    }

    private void LoadInvoices()
    {
        // The placeholder has a null value and stands first; only non-return invoices with at
        // least one line whose Remaining is above zero follow it.
        Invoices = new[] { new Choice<string>(null, Texts.Get("Purchase.ChooseInvoice")) }
            .Concat(_s.Purchases.Invoices(_s.Kernel.Ledger)
                .Where(r => !r.IsReturn && _s.Purchases.Returnable(r.DocumentId).Any(x => x.Remaining > 0))
                .Select(r =>
                {
                    var supplier = r.SupplierCode is null
                        ? Texts.Get("Purchase.NoSupplier")
                        : VoucherText.PartyName(_s, r.SupplierCode);
                    return new Choice<string>(r.DocumentId, $"{r.Number} — {supplier} — {Display.Date(r.Date)}");
                })).ToList();
        Raise(nameof(Invoices));
        Invoice = Invoices[0];
    }

    /// <summary>
    /// Only quantities that parse and are above zero go into the preview: entries "2", "", "-1" and
    /// "abc" send just the 2. Every NetText is cleared first so lines left out of the preview show
    /// blank.
    /// </summary>
    internal void Recalculate()
    {
        var currency = _s.Currency;
        var net = 0m;
        var tax = 0m;
        var invoiceId = _invoice?.Value;
        if (invoiceId is not null)
        {
            var drafts = new List<(string ItemId, decimal Quantity)>();
            foreach (var line in Lines)
            {
                line.NetText = "";
                if (VoucherText.TryAmount(line.QuantityText, out var quantity) && quantity > 0)
                {
                    drafts.Add((line.Item.ItemId, quantity));
                }
            }

            var preview = _s.Purchases.PreviewReturn(invoiceId, drafts);
            foreach (var line in preview.Lines)
            {
                // Each preview line is written to the first grid line with the same ItemId; First
                // throws if none matches.
                Lines.First(l => l.Item.ItemId == line.ItemId).NetText = Display.Money(line.Net(currency), currency.Decimals);
            }

            net = preview.Net;
            tax = preview.Tax;
        }

        // With no invoice chosen all three totals are formatted zeros.
        NetTotal = VoucherText.Total(net, currency.Decimals);
        TaxTotal = VoucherText.Total(tax, currency.Decimals);
        GrandTotal = VoucherText.Total(net + tax, currency.Decimals);
    }

    /// <summary>
    /// Blank quantities are skipped, but any other text that does not parse throws; parsed zero or
    /// negative quantities are passed on for ReturnToSupplier to judge.
    /// </summary>
    private void Post()
    {
        var invoiceId = _invoice?.Value
            ?? throw new DomainException(Texts.Get("Purchase.ChooseInvoice"));
        var date = VoucherText.Date(DateText);

        var lines = new List<PurchaseReturnLine>();
        foreach (var line in Lines.Where(l => l.QuantityText.Trim().Length > 0))
        {
            if (!VoucherText.TryAmount(line.QuantityText, out var quantity))
            {
                throw new DomainException(Texts.Get("Voucher.AmountInvalid"));
            }

            lines.Add(new PurchaseReturnLine(line.Item.ItemId, quantity));
        }

        // Do is given the service method, the request and the ledger, and hands back the posted
        // document and its journal entry.
        var (document, entry) = SessionCommands.Do(
            _s,
            _s.Purchases.ReturnToSupplier,
            new PurchaseReturn(date, invoiceId, lines, Reason),
            _s.Kernel.Ledger);

        LastDocumentId = document.Id;
        var total = document.Total;
        Reason = "";
        // Reloading drops an invoice that has nothing left to return and resets the selection to
        // the placeholder.
        LoadInvoices();
        Info = Texts.Format("Purchase.ReturnPosted", document.Number, Display.Money(total, _s.Currency.Decimals), entry.Number);
    }
}
