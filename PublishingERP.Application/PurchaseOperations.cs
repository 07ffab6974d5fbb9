using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// The buy-for-resale flow:
///   فواتير مشتريات بأصناف الكتب or خامات الطبع with a due date on a credit
///   payment. Posting a credit invoice credits the supplier;
///   a cash one settles on the chosen treasury. The item's kind decides the
///   event: a book bought settles on the books side, a material on the
///   materials one.
/// </summary>
public sealed class PurchaseOperations
{
    public const string InvoiceType = "PURI";

    /// <summary>Purchase return: returns goods to the supplier
    /// against the invoice. Posting debits back the supplier on a credit
    /// invoice, or the treasury the invoice was paid from on a cash one.</summary>
    public const string ReturnType = "PURT";

    private readonly DocumentService _documents;
    private readonly InventoryEngine _inventory;
    private readonly PostingEngine _posting;
    private readonly AccountingPolicy _policy;
    private readonly PartyRegistry _parties;
    private readonly UnitOfWork _transaction;
    private readonly Currency _currency;
    private readonly string _companyId;
    private readonly string _branchId;

    public PurchaseOperations(DocumentService documents, InventoryEngine inventory, PostingEngine posting,
                              AccountingPolicy policy, PartyRegistry parties, UnitOfWork transaction,
                              Currency baseCurrency, string companyId, string branchId)
    {
        // Receipts are valued in the company currency. An inventory valued in another currency
        // would book stock and journal amounts on different scales.
        if (inventory.ValuationCurrency != baseCurrency)
            throw new DomainException($"عملة تقييم المخزون ({inventory.ValuationCurrency}) تخالف عملة الشركة ({baseCurrency}).");

        _documents = documents; _inventory = inventory; _posting = posting;
        _policy = policy; _parties = parties; _transaction = transaction;
        _currency = baseCurrency; _companyId = companyId; _branchId = branchId;
    }

    public decimal VatRate => _policy.DefaultVatRate;

    public IReadOnlyList<StockItem> PurchasableItems() =>
        [.. _inventory.Items.Where(i => i.IsActive).OrderBy(i => i.Id, StringComparer.Ordinal)];

    public IReadOnlyList<StockLocation> Warehouses() =>
        [.. _inventory.Locations
            .Where(l => l.Kind == LocationKind.Own && !string.Equals(l.Id, "WH-TRANSIT", StringComparison.OrdinalIgnoreCase))
            .OrderBy(l => l.Id, StringComparer.Ordinal)];

    /// <summary>The buy event — credit mirrors the supplier side. Books and
    /// materials settle on separate events (§8.1).</summary>
    private static string BuyEvent(StockItemKind kind, bool credit) =>
        StockItemKinds.IsGoods(kind)
            ? (credit ? "Purchase.Books.Credit" : "Purchase.Books.Cash")
            : (credit ? "Purchase.Materials.Credit" : "Purchase.Materials.Cash");

    private static string ReturnEvent(StockItemKind kind, bool credit) =>
        StockItemKinds.IsGoods(kind)
            ? (credit ? "PurchaseReturn.Books.Credit" : "PurchaseReturn.Books.Cash")
            : (credit ? "PurchaseReturn.Materials.Credit" : "PurchaseReturn.Materials.Cash");

    private StockItemKind KindOf(IEnumerable<string> itemIds)
    {
        // Unknown item ids are skipped, and every goods kind counts as Book. With no known item,
        // the result is the enum's default value.
        var kinds = itemIds.Select(id => _inventory.FindItem(id)?.Kind).Where(k => k is not null)
            .Select(k => StockItemKinds.IsGoods(k!.Value) ? StockItemKind.Book : StockItemKind.RawMaterial).Distinct().ToList();
        // One invoice or return posts one event, so books and materials cannot be mixed.
        if (kinds.Count > 1)
            throw new DomainException("فاتورة الشراء إما كتب كلها وإما خامات كلها؛ افصل الأصناف في فاتورتين.");
        return kinds.SingleOrDefault();
    }

    public (Document invoice, JournalEntry entry) Buy(PurchaseInvoice inv) => _transaction.Run("Buy", () =>
    {
        string? supplier = string.IsNullOrWhiteSpace(inv.SupplierCode) ? null : inv.SupplierCode.Trim();
        if (inv.Payment == PurchasePayment.Credit && supplier is null)
            throw new DomainException("الشراء الآجل على مورد؛ اختر المورد.");
        if (supplier is not null)
        {
            var party = _parties.Find(supplier) ?? throw new DomainException("طرف غير معرّف: " + supplier);
            // فاتورة جديدة لا تُقاد إلى طرف موقوف.
            if (!party.IsActive)
                throw new DomainException($"الطرف {party.Code} موقوف؛ لا يُستعمل في فاتورة جديدة.");
        }
        var warehouse = _inventory.Location(inv.WarehouseId);
        // A receipt lands in the main
        // warehouse — a dealer's sale warehouse is for selling.
        if (warehouse.Kind != LocationKind.Own)
            throw new DomainException($"الموقع {warehouse.Id} مخزون أمانة لدى موزع؛ لا يُشترى إليه.");
        if (inv.Lines.Count == 0)
            throw new DomainException("الفاتورة بلا سطور.");

        // Linked receipt and supplier order must match.
        Document? linkedOrder = null;
        if (!string.IsNullOrWhiteSpace(inv.OrderId))
        {
            linkedOrder = _documents.Find(inv.OrderId.Trim()) ?? throw new DomainException("أمر شراء غير معرّف: " + inv.OrderId);
            if (linkedOrder.Type.Code != "POR" || linkedOrder.Status != DocumentStatus.Posted)
                throw new DomainException("المستند " + (linkedOrder.Number ?? linkedOrder.Id) + " ليس أمر شراء معتمدًا.");
            // A linked order needs a supplier on the invoice, so a cash purchase with no supplier
            // cannot reference an order.
            if (supplier is null || !string.Equals(linkedOrder.PartnerId, supplier, StringComparison.OrdinalIgnoreCase))
                throw new DomainException("أمر الشراء " + linkedOrder.Number + " على مورد آخر.");
        }

        // An optional count must confirm exactly this order, at the
        // receiving warehouse.
        Document? linkedCount = null;
        if (!string.IsNullOrWhiteSpace(inv.CountId))
        {
            linkedCount = WarehouseOperations.AwaitingCount(_documents, inv.CountId, "POR");
            // A count is accepted only when an order is also linked and the count references that
            // order.
            if (linkedOrder is null || !linkedCount.References.Contains(linkedOrder.Id, StringComparer.Ordinal))
                throw new DomainException("المحضر " + linkedCount.Number + " على أمر شراء غير أمر الفاتورة.");
            if (!string.Equals(linkedCount.LocationId, warehouse.Id, StringComparison.OrdinalIgnoreCase))
                throw new DomainException("المحضر " + linkedCount.Number + " عُدّ في مخزن غير مخزن الفاتورة.");
        }
        // A due date is only for a deferred payment — a cash purchase
        // carries none.
        DateOnly? dueDate = inv.Payment == PurchasePayment.Credit ? inv.DueDate : null;
        if (dueDate is { } due && due < inv.Date)
            throw new DomainException("تاريخ الاستحقاق قبل تاريخ الفاتورة.");

        var doc = _documents.Create(InvoiceType, inv.Date, _companyId, _branchId, _currency, supplier, dueDate);
        if (linkedOrder is not null)
            doc.ReferenceTo(linkedOrder.Id);
        if (linkedCount is not null)
            doc.ReferenceTo(linkedCount.Id);

        for (int index = 0; index < inv.Lines.Count; index++)
        {
            var l = inv.Lines[index];
            int line = index + 1;
            var item = _inventory.FindItem(l.ItemId ?? "") ?? throw new DomainException($"السطر {line}: صنف غير معرّف: {l.ItemId}");
            if (!item.IsActive) throw new DomainException($"السطر {line}: الصنف {item.Id} موقوف.");
            // Quantity and cost must both be above zero. A free receipt goes through a stock
            // adjustment instead.
            if (l.Quantity <= 0) throw new DomainException($"السطر {line}: الكمية موجبة.");
            if (l.UnitCost <= 0)
                throw new DomainException($"السطر {line}: سعر الشراء موجب؛ الوارد بلا تكلفة يُسجَّل بتسوية مخزون.");
            var dl = new DocumentLine(item.Id, l.Quantity, l.UnitCost, l.Discount, TaxCategories.RateFor(l.Tax, _policy.DefaultVatRate), l.Tax);
            // §7.1: discount inside [0, gross], at currency precision.
            if (l.Discount < 0 || l.Discount > dl.Gross(_currency))
                throw new DomainException($"السطر {line}: الخصم بين صفر وقيمة السطر.");
            // The discount must already be at currency precision. With 2 decimals, 1.005 is
            // rejected rather than rounded.
            if (_currency.Round(l.Discount) != l.Discount)
                throw new DomainException($"السطر {line}: الخصم بدقة تتجاوز خانات {_currency.Code}.");
            doc.AddLine(dl);
        }
        // Checked across all lines, so one item cannot appear under two tax categories.
        TaxCategories.EnsureOnePerItem(doc.Lines);

        // The kind is checked before Approve and AssignNumber, so a mixed invoice fails before it
        // takes a number.
        var kind = KindOf(doc.Lines.Select(l => l.ItemId));

        // Order of steps: approve, number, post the entry, receive the stock, then mark the
        // document posted with the entry number. Everything runs inside one unit of work.
        _documents.Approve(doc);
        _documents.AssignNumber(doc);
        bool credit = inv.Payment == PurchasePayment.Credit;
        // The optional reference is appended to the entry description after a dash.
        string notePart = string.IsNullOrWhiteSpace(inv.Reference) ? "" : " — " + inv.Reference!.Trim();
        var entry = _posting.Post(new AccountingEvent(BuyEvent(kind, credit), inv.Date, _currency, "Document", doc.Id,
            $"فاتورة شراء {(credit ? "آجلة" : "نقدية")} {doc.Number}{notePart}", doc.Number,
            partyCode: credit ? supplier : null)
            .WithAccount("Cash", credit ? null : inv.TreasuryAccount)
            .With("Net", doc.Net).With("Tax", doc.Tax).With("Gross", doc.Total));

        // Stock enters at the booked invoice cost — net of item discount (§7.1).
        foreach (var l in doc.Lines)
            _inventory.Receive(inv.Date, l.ItemId, warehouse.Id, l.Quantity, l.Net(_currency), "Document", doc.Id, $"استلام مشتريات {doc.Number}");

        // Posting links the document to its entry. The return and list code read that link.
        _documents.Post(doc, entry.Number);
        return (doc, entry);
    });

    // --- Purchase returns --------------------------------------
    // Goods go back to the supplier, priced by ReturnSettlement against the
    // invoice. The event picks the relieving account (the supplier when the
    // invoice was credit, the invoice's treasury when it was paid), and each
    // line leaves from the location it was received into, at its net value.

    private bool IsCredit(Document invoice, Ledger ledger)
    {
        if (invoice.JournalEntryNumber is { } n)
        {
            // An invoice with no journal entry number is treated as cash.
            foreach (var l in ledger.Get(n).Lines)
                if (_posting.IsPartyAccount(l.AccountCode))
                    return true;
            return false;
        }
        return false;
    }

    /// <summary>
    /// A return counts only once posted, and only when it references this invoice id exactly.
    /// </summary>
    private IEnumerable<Document> ReturnsOf(string invoiceId) =>
        _documents.All.Where(d => d.Type.Code == ReturnType
            && d.Status == DocumentStatus.Posted
            && d.References.Contains(invoiceId, StringComparer.Ordinal));

    /// <summary>Per item of the invoice, what a supplier return of it may
    /// still carry — the invoice's lines less the posted returns.</summary>
    public IReadOnlyList<ReturnablePurchase> Returnable(string invoiceId)
    {
        // Get is used here, unlike Find elsewhere, so an unknown id is not turned into a domain
        // message.
        var inv = _documents.Get(invoiceId);
        var returned = ReturnsOf(invoiceId).SelectMany(d => d.Lines)
            .GroupBy(l => l.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity), StringComparer.OrdinalIgnoreCase);
        // The unit price is the average gross per unit over all lines of the item. For example, 2
        // at a gross of 20 and 3 at a gross of 45 give 65 / 5 = 13. Already-returned quantity
        // comes only from posted returns.
        return inv.Lines.GroupBy(l => l.ItemId, StringComparer.OrdinalIgnoreCase).Select(g => new ReturnablePurchase(
            g.Key, g.Sum(l => l.Quantity), returned.GetValueOrDefault(g.Key),
            g.Sum(l => l.Gross(inv.Currency)) / g.Sum(l => l.Quantity))).ToList();
    }

    /// <summary>The compose-time preview of a supplier return.</summary>
    public ReturnSettlementResult PreviewReturn(string invoiceId,
                                                IReadOnlyList<(string itemId, decimal quantity)> quantities) =>
        ReturnSettlement.Settle(_documents.Get(invoiceId), ReturnsOf(invoiceId).ToList(), quantities, _currency);

    public (Document document, JournalEntry entry) ReturnToSupplier(PurchaseReturn r, Ledger ledger) => _transaction.Run("ReturnToSupplier", () =>
    {
        var inv = _documents.Find(r.InvoiceDocumentId) ?? throw new DomainException("فاتورة غير معرّفة: " + r.InvoiceDocumentId);
        if (inv.Type.Code != InvoiceType || inv.Status != DocumentStatus.Posted)
            throw new DomainException("المرتجع على فاتورة شراء مرحّلة؛ المستند " + (inv.Number ?? inv.Id) + " ليس كذلك.");
        // A return may not be dated before the invoice it returns.
        if (r.Date < inv.Date)
            throw new DomainException("تاريخ المرتجع قبل تاريخ الفاتورة " + inv.Number + ".");

        // Zero-quantity lines are dropped, so a form can send every invoice item. If nothing is
        // left, there is nothing to return.
        var chosen = r.Lines.Where(c => c.Quantity != 0).ToList();
        if (chosen.Count == 0)
            throw new DomainException("المرتجع بلا كميات.");
        // Keyed by item, ignoring case. An item that is absent from the invoice fails the lookup
        // below.
        var standing = Returnable(inv.Id).ToDictionary(x => x.ItemId, StringComparer.OrdinalIgnoreCase);
        // Where the invoice received each returned item: the stock leaves
        // from the location it arrived in.
        var receipts = _inventory.Moves.Where(m => m.SourceId == inv.Id && m.QuantityIn > 0).ToList();
        var asked = new List<(string itemId, decimal quantity)>();
        var fromLocation = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Chosen lines are summed per item, ignoring case, before they are checked against
        // Remaining. This way split lines cannot pass one by one: with 10 remaining, lines of 6
        // and 5 total 11 and are rejected.
        foreach (var d in chosen.GroupBy(c => c.ItemId, StringComparer.OrdinalIgnoreCase)
            .Select(g => (item: g.Key, quantity: g.Sum(x => x.Quantity))))
        {
            if (!standing.TryGetValue(d.item, out var row))
                throw new DomainException($"الصنف {d.item} ليس في الفاتورة {inv.Number}.");
            if (d.quantity < 0)
                throw new DomainException("كمية المرتجع من " + d.item + " موجبة.");
            if (d.quantity > row.Remaining)
                throw new DomainException($"المرتجع من {d.item} ({d.quantity}) أكثر مما بقي من المشترى ({row.Remaining}).");
            asked.Add((row.ItemId, d.quantity));
            // Each item leaves from the location of its first receipt move on this invoice. A
            // purchase receives every line into one warehouse, so any receipt move gives the same
            // place. An item with no receipt move stops the return.
            fromLocation[row.ItemId] = receipts.FirstOrDefault(m => string.Equals(m.ItemId, d.item, StringComparison.OrdinalIgnoreCase))?.LocationId
                ?? throw new DomainException("لا استلام مخزني للصنف " + d.item + " في الفاتورة.");
        }

        // Settlement sees the posted returns, so pricing and tax take earlier returns of the same
        // invoice into account.
        var priced = ReturnSettlement.Settle(inv, ReturnsOf(inv.Id).ToList(), asked, _currency);

        var doc = _documents.Create(ReturnType, r.Date, _companyId, _branchId, _currency, inv.PartnerId,
            taxAdjustment: priced.TaxAdjustment);
        doc.ReferenceTo(inv.Id);
        var plan = new List<(string item, string from, decimal quantity, decimal value)>();
        foreach (var l in priced.Lines)
        {
            doc.AddLine(l);
            plan.Add((l.ItemId, fromLocation[l.ItemId], l.Quantity, l.Net(_currency)));
        }
        var kind = KindOf(doc.Lines.Select(l => l.ItemId));

        _documents.Approve(doc);
        _documents.AssignNumber(doc);
        // Credit or cash is read from the invoice's own posting, not stored. Any line on a party
        // account makes it credit, so the return relieves the same side the purchase booked.
        bool credit = IsCredit(inv, ledger);
        string notePart = string.IsNullOrWhiteSpace(r.Reason) ? "" : " — " + r.Reason!.Trim();
        // The event picks the relieving account: the supplier's side on a
        // credit invoice, the invoice's own treasury on a paid one.
        var entry = _posting.Post(new AccountingEvent(ReturnEvent(kind, credit), r.Date, _currency, "Document", doc.Id,
            $"مرتجع مشتريات {doc.Number} من الفاتورة {inv.Number}{notePart}", doc.Number,
            partyCode: credit ? inv.PartnerId : null)
            .WithAccount("Cash", credit ? null : _posting.TreasuryOf(ledger.Get(inv.JournalEntryNumber!.Value)))
            .With("Net", doc.Net).With("Tax", doc.Tax).With("Gross", doc.Total));
        // Stock leaves at each line's net value, from the location it was received into.
        foreach (var line in plan)
            _inventory.IssueAt(r.Date, line.item, line.from, line.quantity, line.value, "Document", doc.Id, "مرتجع مشتريات " + doc.Number);

        _documents.Post(doc, entry.Number);
        return (doc, entry);
    });

    /// <summary>Every posted purchase invoice, payment read off its own
    /// posting — the card can never drift from the event booked (§8.5).</summary>
    public IReadOnlyList<PurchaseInvoiceRow> Invoices(Ledger ledger)
    {
        var party = _posting.PartyAccounts;
        return _documents.All
            .Where(d => (d.Type.Code == PurchaseOperations.InvoiceType || d.Type.Code == PurchaseOperations.ReturnType) && d.Status == DocumentStatus.Posted)
            .OrderByDescending(d => d.JournalEntryNumber)
            .Select(d => new PurchaseInvoiceRow(d.Id, d.Number ?? "", d.Date, d.PartnerId,
                ledger.Get(d.JournalEntryNumber!.Value).Lines.Any(l => party.Contains(l.AccountCode)) ? PurchasePayment.Credit : PurchasePayment.Cash,
                d.Net, d.Tax, d.Total, d.JournalEntryNumber.Value, d.Type.Code == PurchaseOperations.ReturnType))
            .ToList();
    }
}
