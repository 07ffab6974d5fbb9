/*
 * Three page models for publishing: stocking printed copies by receiving voucher, entering a
 * printer's invoice against one receipt, and reporting an edition's pre-publication and print
 * cost. Each keeps user entries as strings, parses them only to preview or post, posts through the
 * session's Do with an Operations member, then resets its fields and sets Info. On the receiving
 * page, choosing a print order or a recount fills edition, printer, quantity and cost. Setting the
 * edition suggests the capitalisation, and quantity, cost or capitalisation edits refresh the
 * preview. The invoice page reloads its receipt list after each posting, and the cost page
 * rebuilds rows and summary whenever the edition changes.
 */
using System.Collections.Generic;
using System.Linq;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>Stocks printed copies ready for sale, by receiving voucher.</summary>
public sealed class ReceiveEditionViewModel : PageViewModel
{
    private readonly ErpSession _s;
    /// <summary>
    /// _order holds a print order's DocumentId; _count holds the chosen recount's id, and a
    /// non-null _count sends Post down the counted path.
    /// </summary>
    private string _printer, _edition, _warehouse, _order, _count;
    private string _date = "", _quantity = "", _printCost = "", _capitalize = "", _preview = "";

    public ReceiveEditionViewModel(ErpSession session)
    {
        _s = session;
        Printers = PublishingLists.Parties(session, PartyRoles.Printer);
        Editions = PublishingLists.Books(session);
        Warehouses = PublishingLists.Warehouses(session);
        // The list starts with a null-valued "no order" entry, followed by each print order that
        // is not complete, labelled with its number, edition name and remaining quantity shown
        // with no decimals.
        Orders = new[] { new Choice<string>(null, Texts.Get("Pub.Receive.NoOrder")) }
            .Concat(session.PrintOrders.Orders().Where(o => !o.IsComplete)
                     .Select(o => new Choice<string>(o.DocumentId,
                         Texts.Format("Pub.Receive.OrderChoice", Display.Isolate(o.Number),
                             PublishingLists.EditionName(session, o.EditionId), Display.Money(o.Remaining, 0)))))
            .ToList();
        Save = new RelayCommand(() => Attempt(Post));
        // Read once here, so the page keeps the policy it was opened with; Preview, Post and
        // SuggestCapitalization all consult this copy.
        Capitalizes = session.Kernel.Policy.CapitalizesPrePublication;
        // Clear reads Printers, Warehouses, Editions and Capitalizes, so it must run after they
        // are assigned.
        Clear();
    }

    public IReadOnlyList<Choice<string>> Printers { get; }
    public IReadOnlyList<Choice<string>> Editions { get; }
    public IReadOnlyList<Choice<string>> Warehouses { get; }
    public IReadOnlyList<Choice<string>> Orders { get; }
    public RelayCommand Save { get; }
    public bool Capitalizes { get; }
    public string Hint => Texts.Get("Pub.Receive.Hint");

    /// <summary>The counted recount this voucher stocks from, if one was chosen.</summary>
    public string CountId => _count;
    public bool HasCount => _count != null;
    /// <summary>
    /// Empty when no recount is chosen or its document is not found; a recount without a location
    /// is named with an empty location code.
    /// </summary>
    public string CountText => _count is { } c && _s.Kernel.Documents.Find(c) is { } d
        ? Texts.Format("Rcv.OnCount", Display.Isolate(d.Number), Names.Location(_s, d.LocationId ?? "")) : "";

    /// <summary>
    /// Selects the posted recount to stock copies from, pulling its order, warehouse,
    /// quantity and unit cost; the rest of the voucher stays to be entered.
    /// </summary>
    public void UseCount(string countId) => Attempt(() => ApplyCount(countId));

    private void ApplyCount(string countId)
    {
        var count = _s.Kernel.Documents.Get(countId);
        // A recount that a posting has already stocked is refused, and the message names both
        // documents.
        if (_s.Warehouse.PostingOf(count) is { } posting)
            throw new PublishingERP.Domain.DomainException(Texts.Format(
                "Rcv.CountPosted", Display.Isolate(count.Number), Display.Isolate(posting.Number)));

        var order = _s.Warehouse.OrderOf(count)
            ?? throw new PublishingERP.Domain.DomainException(Texts.Get("Print.NotPosted"));
        // If this order is already selected, Set reports no change and nothing is refilled; either
        // way the lines below overwrite warehouse, quantity and cost, so they must come after this
        // assignment.
        OrderId = order.Id;                       // this also fills the item, printer and cost
        WarehouseCode = count.LocationId;
        _count = count.Id;
        // The stocked quantity counts only the Sound column of the recount lines; lines with 480
        // and 20 sound give 500.
        var counted = WarehouseOperations.LinesOf(count).Sum(l => l.Sound);
        // Invariant culture with up to three decimals, so 500 becomes "500" and 12.5 becomes
        // "12.5", matching how VoucherText parses it back.
        QuantityText = counted.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        // Print cost is the counted quantity times the order's first line price, rounded to
        // the currency; 500 copies at 3.25 give 1625. With no lines the cost is left as it was.
        if (order.Lines.Count > 0)
            PrintCostText = _s.Currency.Round(counted * order.Lines[0].UnitPrice)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
        // _count is written directly rather than through Set, so its dependent properties are
        // raised by hand.
        Raise(nameof(CountId)); Raise(nameof(HasCount)); Raise(nameof(CountText));
    }

    /// <summary>The printing order this posting settles; choosing it fills what can be.</summary>
    public string OrderId
    {
        get => _order;
        set
        {
            // Clearing to null or re-choosing the same order only stores the value and leaves the
            // other fields as they are.
            if (!Set(ref _order, value, nameof(OrderId)) || value is null) return;
            // An id that matches no listed order also leaves the other fields untouched.
            var order = _s.PrintOrders.Orders().FirstOrDefault(o => o.DocumentId == value);
            if (order is null) return;
            // Uses the catalog edition's stock item, falling back to the edition id itself; this
            // assignment also triggers SuggestCapitalization.
            EditionCode = _s.Kernel.Catalog.FindEdition(order.EditionId)?.StockItemId ?? order.EditionId;
            PrinterCode = order.PrinterCode;
            QuantityText = order.Remaining.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            // Cost is the remaining quantity times the expected unit cost, rounded to the
            // currency; 400 remaining at 2.50 gives 1000.
            PrintCostText = _s.Currency.Round(order.Remaining * order.ExpectedUnitCost)
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public string DateText { get => _date; set => Set(ref _date, value ?? "", nameof(DateText)); }
    public string QuantityText
    {
        get => _quantity;
        // Quantity, cost and capitalisation edits rerun Preview only when the text actually
        // changes; date edits do not.
        set { if (Set(ref _quantity, value ?? "", nameof(QuantityText))) Preview(); }
    }
    public string PrintCostText
    {
        get => _printCost;
        set { if (Set(ref _printCost, value ?? "", nameof(PrintCostText))) Preview(); }
    }
    public string CapitalizeText
    {
        get => _capitalize;
        set { if (Set(ref _capitalize, value ?? "", nameof(CapitalizeText))) Preview(); }
    }
    public string PreviewText { get => _preview; private set => Set(ref _preview, value, nameof(PreviewText)); }

    public string PrinterCode { get => _printer; set => Set(ref _printer, value, nameof(PrinterCode)); }
    public string WarehouseCode { get => _warehouse; set => Set(ref _warehouse, value, nameof(WarehouseCode)); }

    /// <summary>
    /// Setting the item fills the capitalisation: the whole pre-publication cost of that
    /// edition, which a printing for another distributor may have split.
    /// </summary>
    public string EditionCode
    {
        get => _edition;
        set { if (Set(ref _edition, value, nameof(EditionCode))) SuggestCapitalization(); }
    }

    private void SuggestCapitalization()
    {
        // With no edition, or a policy that does not capitalise, the capitalisation is forced to
        // 0.
        if (_edition is null || !Capitalizes) { CapitalizeText = "0"; Preview(); return; }
        var edition = Receiving();
        // The suggestion is the edition's cost not yet capitalised per its cost report, or 0 when
        // no edition can be resolved.
        var uncapitalized = edition is null ? 0m : _s.EditionCosts.Report(edition.Id, edition.StockItemId).Uncapitalized;
        CapitalizeText = uncapitalized.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Preview();
    }

    /// <summary>The edition the voucher corrects pre-publication cost on (D-019).</summary>
    private Edition Receiving()
    {
        if (_edition is null) return null;
        // When an order is selected and its document names an edition found in the catalog, that
        // edition wins over the chosen item.
        if (_order is { } orderId)
        {
            var order = _s.Kernel.Documents.Find(orderId);
            if (order?.EditionId is { } editionId)
            {
                var orderEdition = _s.Kernel.Catalog.FindEdition(editionId);
                if (orderEdition is not null) return orderEdition;
            }
        }

        // Otherwise the last printing of that item with no posted stocking.
        var chosen = _s.Kernel.Catalog.FindEdition(_edition);
        // A code that is itself an edition is used directly; otherwise the item's printings are
        // searched from the end for one that no posted GRN document references, comparing ids
        // without case.
        return chosen ?? _s.MasterData.PrintingsOf(_edition).LastOrDefault(p => !_s.Kernel.Documents.All.Any(
            d => d.Type.Code == "GRN" && d.Status == DocumentStatus.Posted
                 && string.Equals(d.EditionId, p.Id, System.StringComparison.OrdinalIgnoreCase)));
    }

    private void Preview()
    {
        // The preview stays blank unless quantity parses and is positive and both amounts parse.
        if (!VoucherText.TryAmount(QuantityText, out var qty) || qty <= 0
            || !VoucherText.TryAmount(PrintCostText, out var cost)
            || !VoucherText.TryAmount(CapitalizeText, out var capitalize)) { PreviewText = ""; return; }

        // Value is print cost plus capitalisation when the policy capitalises; 1625 print cost and
        // 375 capitalised over 500 copies show 2000 and 4.00 per copy, with at least two decimals
        // for the unit.
        var value = _s.Currency.Round(cost + (Capitalizes ? capitalize : 0));
        PreviewText = Texts.Format("Pub.Receive.Preview", Display.Money(value, _s.Currency.Decimals),
            Display.Money(value / qty, System.Math.Max(_s.Currency.Decimals, 2)));
    }

    /// <summary>
    /// Resets the voucher for the next entry after construction and after each posting.
    /// </summary>
    private void Clear()
    {
        DateText = Display.Date(_s.Today);
        QuantityText = "";
        PrintCostText = "";
        PrinterCode = Printers.FirstOrDefault()?.Value;
        WarehouseCode = VoucherText.DefaultWarehouse(Warehouses)?.Value;
        EditionCode = Editions.FirstOrDefault()?.Value;
        // Stores null without refilling anything, since the setter returns early on null.
        OrderId = null;
        _count = null; Raise(nameof(CountId)); Raise(nameof(HasCount)); Raise(nameof(CountText));
        // Called explicitly because setting EditionCode to an unchanged value raises nothing, and
        // clearing the order afterwards can change which edition Receiving picks.
        SuggestCapitalization();
    }

    private void Post()
    {
        if (EditionCode is not { } edition) throw new PublishingERP.Domain.DomainException(Texts.Get("Pub.EditionRequired"));
        if (PrinterCode is not { } printer) throw new PublishingERP.Domain.DomainException(Texts.Get("Pub.PrinterRequired"));
        if (WarehouseCode is not { } warehouse) throw new PublishingERP.Domain.DomainException(Texts.Get("Pub.WarehouseRequired"));
        var quantity = PublishingLists.Amount(QuantityText, "Pub.QuantityInvalid");
        // Print cost and capitalisation may be zero but not negative or unparsable.
        if (!VoucherText.TryAmount(PrintCostText, out var printCost) || printCost < 0)
            throw new PublishingERP.Domain.DomainException(Texts.Get("Voucher.AmountInvalid"));
        if (!VoucherText.TryAmount(CapitalizeText, out var capitalize) || capitalize < 0)
            throw new PublishingERP.Domain.DomainException(Texts.Get("Voucher.AmountInvalid"));

        // The recount path passes neither printer, warehouse nor order; the plain path passes all
        // of them with the company and branch, and OrderId may be null.
        var doc = _count is { } counted
            ? _s.Do(_s.Operations.ReceiveCountedPrint, counted, VoucherText.Date(DateText), edition, quantity, printCost, capitalize)
            : _s.Do(_s.Operations.ReceivePrintedBooks, VoucherText.Date(DateText), _s.Kernel.CompanyId, _s.Kernel.BranchId,
                printer, edition, warehouse, quantity, printCost, capitalize, OrderId);
        // Computed from the parsed locals before Clear resets the fields, using the same formula
        // as the preview.
        var value = _s.Currency.Round(printCost + (Capitalizes ? capitalize : 0));
        Clear();
        Info = Texts.Format("Pub.Receive.Posted", doc.Number, Display.Money(quantity, 0),
            Display.Money(value / quantity, System.Math.Max(_s.Currency.Decimals, 2)));
    }
}

/// <summary>The printer's invoice for one receiving voucher.</summary>
public sealed class PrinterInvoiceViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private string _receipt, _date = "", _amount = "", _receiptInfo = "";
    private Choice<PublishingERP.Domain.TaxCategory> _tax;

    /// <summary>
    /// Empty until LoadReceipts fills it in the constructor.
    /// </summary>
    public IReadOnlyList<Choice<string>> Receipts { get; private set; } = System.Array.Empty<Choice<string>>();

    public PrinterInvoiceViewModel(ErpSession session)
    {
        _s = session;
        Save = new RelayCommand(() => Attempt(Post));
        DateText = Display.Date(session.Today);
        TaxChoices = TaxText.Choices(session.Sales.VatRate);
        // Indexing the first entry requires TaxText.Choices to return at least one choice.
        Tax = TaxChoices[0];
        LoadReceipts();
    }

    public IReadOnlyList<Choice<PublishingERP.Domain.TaxCategory>> TaxChoices { get; }
    public Choice<PublishingERP.Domain.TaxCategory> Tax { get => _tax; set => Set(ref _tax, value, nameof(Tax)); }
    public RelayCommand Save { get; }
    public string Hint => Texts.Get("Pub.PrinterInvoice.Hint");

    public string DateText { get => _date; set => Set(ref _date, value ?? "", nameof(DateText)); }
    public string AmountText { get => _amount; set => Set(ref _amount, value ?? "", nameof(AmountText)); }
    public string ReceiptInfo { get => _receiptInfo; private set => Set(ref _receiptInfo, value, nameof(ReceiptInfo)); }

    public string ReceiptId
    {
        get => _receipt;
        set
        {
            // Choosing a receipt overwrites any typed amount with its print cost; choosing none
            // clears amount and description.
            if (!Set(ref _receipt, value, nameof(ReceiptId))) return;
            if (value is null) { ReceiptInfo = ""; AmountText = ""; return; }
            var doc = _s.Kernel.Documents.Get(value);
            var cost = _s.EditionCosts.PrintCostOf(doc);
            AmountText = cost.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The description shows the receipt number, its total quantity over all lines and its
            // print cost.
            ReceiptInfo = Texts.Format("Pub.PrinterInvoice.Receipt", Display.Isolate(doc.Number),
                Display.AsQuantity(doc.Lines.Sum(l => l.Quantity)), Display.Money(cost, _s.Currency.Decimals));
        }
    }

    private void LoadReceipts()
    {
        // Each choice is labelled number, date and partner name; a receipt without a partner shows
        // an empty name.
        Receipts = _s.EditionCosts.ReceiptsAwaitingInvoice()
            .Select(d => new Choice<string>(d.Id,
                $"{d.Number} — {Display.Date(d.Date)} — {PartyName(d.PartnerId)}")).ToList();
        Raise(nameof(Receipts));
        // Selecting the first receipt, or null when none remain, also refills or clears the amount
        // through the ReceiptId setter.
        ReceiptId = Receipts.FirstOrDefault()?.Value;
    }

    private string PartyName(string code)
        => code is null ? "" : VoucherText.PartyName(_s, code);

    private void Post()
    {
        if (ReceiptId is not { } receipt) throw new PublishingERP.Domain.DomainException(Texts.Get("Pub.ReceiptRequired"));
        var source = _s.Kernel.Documents.Get(receipt);
        var amount = PublishingLists.Amount(AmountText, "Voucher.AmountInvalid");
        // The invoice is raised against the receipt's partner, and a receipt without one is
        // refused; a missing tax choice falls back to the default TaxCategory.
        var doc = _s.Do(_s.Operations.ReceivePrinterInvoice, VoucherText.Date(DateText), _s.Kernel.CompanyId,
            _s.Kernel.BranchId, source.PartnerId ?? throw new PublishingERP.Domain.DomainException(Texts.Get("Pub.PrinterRequired")),
            amount, source.Id, Tax?.Value ?? default(PublishingERP.Domain.TaxCategory));
        // The total is read from the posted document before the page is reset and the receipts
        // reloaded.
        var total = doc.Total;
        AmountText = "";
        LoadReceipts();
        Info = Texts.Format("Pub.PrinterInvoice.Posted", doc.Number, Display.Money(total, _s.Currency.Decimals));
    }
}

/// <summary>Pre-publication cost, capitalised at receiving.</summary>
public sealed record EditionCostRowView(string Number, string Date, string Kind, string Description, string Amount);

/// <summary>
/// Shows an edition's cost entries, their totals and its unit costs, reloading the report each time
/// a different edition is selected.
/// </summary>
public sealed class EditionCostViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private string _edition;
    private IReadOnlyList<EditionCostRowView> _rows = System.Array.Empty<EditionCostRowView>();
    private string _summary = "", _unitCost = "";

    public EditionCostViewModel(ErpSession session)
    {
        _s = session;
        Editions = PublishingLists.Editions(session);
        // Assigning the first edition here triggers the first Load; an empty list leaves the page
        // blank.
        EditionCode = Editions.FirstOrDefault()?.Value;
    }

    public IReadOnlyList<Choice<string>> Editions { get; }
    public IReadOnlyList<EditionCostRowView> Rows { get => _rows; private set => Set(ref _rows, value, nameof(Rows)); }
    public string Summary { get => _summary; private set => Set(ref _summary, value, nameof(Summary)); }
    public string UnitCostText { get => _unitCost; private set => Set(ref _unitCost, value, nameof(UnitCostText)); }
    public string Hint => Texts.Get("Pub.EditionCost.Hint");

    public string EditionCode
    {
        get => _edition;
        // Load runs inside Attempt, and only when the selection actually changes.
        set { if (Set(ref _edition, value, nameof(EditionCode))) Attempt(Load); }
    }

    private void Load()
    {
        if (_edition is null) { Rows = System.Array.Empty<EditionCostRowView>(); Summary = UnitCostText = ""; return; }
        var edition = _s.Kernel.Catalog.GetEdition(_edition);
        var report = _s.EditionCosts.Report(edition.Id, edition.StockItemId);
        var d = _s.Currency.Decimals;
        // Zero is shown as a plain "0" rather than as formatted money.
        static string M(decimal v, int decimals) => v == 0 ? "0" : Display.Money(v, decimals);

        // Pre-publication entries come first, then receipts; each kind label is looked up by
        // appending the entry's type code to "Pub.CostKind.".
        Rows = report.PrePublication.Concat(report.Receipts)
            .Select(x => new EditionCostRowView(Display.Isolate(x.Number), Display.Date(x.Date),
                Texts.Get("Pub.CostKind." + x.TypeCode), x.Description, M(x.Amount, d))).ToList();

        Summary = Texts.Format("Pub.EditionCost.Summary", M(report.PrePublicationTotal, d),
            M(report.Capitalized, d), M(report.Uncapitalized, d), M(report.PrintCost, d));
        // With nothing received, a fixed message replaces the unit costs, which are shown with at
        // least two decimals.
        UnitCostText = report.ReceivedQuantity == 0
            ? Texts.Get("Pub.EditionCost.NoReceipts")
            : Texts.Format("Pub.EditionCost.UnitCost", Display.AsQuantity(report.ReceivedQuantity),
                Display.Money(report.UnitCost, System.Math.Max(d, 2)),
                Display.Money(report.ManagementUnitCost, System.Math.Max(d, 2)),
                Display.AsQuantity(report.InventoryQuantity), M(report.InventoryValue, d));
    }
}
