/*
 * Records sales invoices and sales returns as approved, numbered and posted documents, moving
 * stock and posting journal entries through the injected engines, and builds read-only listings
 * over those documents. Sell and Return each run inside _transaction.Run and follow the same
 * order: validate, create and approve the document, assign its number, post the revenue entry,
 * move stock, post a cost entry when the stock value is positive, then post the document against
 * the revenue entry number. Return relies on what Sell left behind. The invoice's stock issue
 * moves give each returned item its unit cost and location, and the invoice's journal entry
 * decides cash versus credit and which treasury account is refunded. Returnable, PreviewReturn and
 * Return all net out earlier posted returns that reference the invoice.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>الأعمال التجارية لفواتير البيع مع قيدها المحاسبي.</summary>
/// <remarks>كل عملية تجري داخل وحدة عمل واحدة: المستند، وحركة المخزون، والقيود معاً. الفواتير
/// بعملة الشركة، وعملة تقييم المخزون يجب أن تطابقها. مخزون الأمانة لدى الموزع لا يُباع بفاتورة.</remarks>
public sealed class SalesOperations
{
    /// <summary>
    /// Type codes that ReturnsOf, Invoices and Return compare against Type.Code, so changing a
    /// value also changes which existing documents those methods match.
    /// </summary>
    public const string InvoiceType = "SINV";
    public const string ReturnType = "SRET";
    public const string ConsignmentSaleType = "CSAL";

    private readonly DocumentService _documents;
    private readonly InventoryEngine _inventory;
    private readonly PostingEngine _posting;
    private readonly AccountingPolicy _policy;
    private readonly PartyRegistry _parties;
    private readonly UnitOfWork _transaction;
    private readonly Currency _currency;
    private readonly string _companyId;
    private readonly string _branchId;

    public SalesOperations(DocumentService documents, InventoryEngine inventory, PostingEngine posting,
        AccountingPolicy policy, PartyRegistry parties, UnitOfWork transaction, Currency baseCurrency,
        string companyId, string branchId)
    {
        // The values returned by Issue and passed to Receive are posted as cost in _currency, so a
        // different inventory valuation currency is rejected here, before any operation can mix
        // currencies in cost entries.
        if (inventory.ValuationCurrency != baseCurrency)
            throw new DomainException(
                $"عملة تقييم المخزون ({inventory.ValuationCurrency}) تخالف عملة الشركة ({baseCurrency}).");
        _documents = documents;
        _inventory = inventory;
        _posting = posting;
        _policy = policy;
        _parties = parties;
        _transaction = transaction;
        _currency = baseCurrency;
        _companyId = companyId;
        _branchId = branchId;
    }

    /// <summary>
    /// Sell passes the same policy default to TaxCategories.RateFor when it builds each line.
    /// </summary>
    public decimal VatRate => _policy.DefaultVatRate;

    /// <summary>أصناف تُباع — كتب (لا خامة) مفعّلة.</summary>
    public IReadOnlyList<StockItem> SellableItems() => _inventory.Items
        .Where(i => StockItemKinds.IsGoods(i.Kind) && i.IsActive)
        .OrderBy(i => i.Id, System.StringComparer.Ordinal).ToList();

    /// <summary>مستودعات الملكية — مخزون أمانة لدى موزع لا يُصرف منه بفاتورة.</summary>
    public IReadOnlyList<StockLocation> Warehouses() => _inventory.Locations
        .Where(l => l.Kind == LocationKind.Own)
        .OrderBy(l => l.Id, System.StringComparer.Ordinal).ToList();

    /// <summary>فاتورة مبيعات: التزام + صرف المخزون + القيد. تُرفض السطور بلا سعر (النسخ المهداة
    /// لا تُصرف بفاتورة بيع).</summary>
    public (Document invoice, JournalEntry revenue, JournalEntry? cost) Sell(SalesInvoice inv)
        => _transaction.Run("Sell", () =>
        {
            // A blank or whitespace code becomes null, which means a sale with no party. Otherwise
            // the trimmed code is used for the party lookup, the quotation match and the document
            // partner.
            var customer = string.IsNullOrWhiteSpace(inv.CustomerCode) ? null : inv.CustomerCode.Trim();
            // Only credit sales require a customer. A cash sale may still name one, and that
            // customer then goes through the same existence and active checks.
            if (inv.Payment == SalePayment.Credit && customer is null)
                throw new DomainException("البيع الآجل على عميل؛ اختر العميل.");
            if (customer is not null)
            {
                var party = _parties.Find(customer)
                    ?? throw new DomainException("طرف غير معرّف: " + customer);
                if (!party.IsActive)
                    throw new DomainException("الطرف " + party.Code + " موقوف؛ لا يُستعمل في فاتورة جديدة.");
            }
            // Stock held on consignment at a distributor is rejected, so all issues below come
            // from an owned location.
            var warehouse = _inventory.Location(inv.WarehouseId);
            if (warehouse.Kind != LocationKind.Own)
                throw new DomainException("الموقع " + warehouse.Id
                    + " مخزون أمانة لدى موزع؛ يُباع منه بإقرار الموزع لا بفاتورة.");
            if (inv.Lines.Count == 0) throw new DomainException("الفاتورة بلا سطور.");

            var quotationId = inv.QuotationId;
            var quotation = quotationId is not null ? QuotationRules.Get(_documents, quotationId) : null;
            // The comparison ignores case. It is skipped when the quotation has no partner or the
            // invoice has no customer.
            if (quotation is not null && quotation.PartnerId is { } quoted && customer is not null
                && !string.Equals(quoted, customer, System.StringComparison.OrdinalIgnoreCase))
                throw new DomainException(
                    $"عرض السعر {quotation.Number} على الطرف {quoted}؛ الفاتورة على {customer}.");

            // A due date is kept only for credit sales, so a date supplied on a cash sale is
            // dropped and is never checked against the invoice date.
            var dueDate = inv.Payment == SalePayment.Credit ? inv.DueDate : null;
            if (dueDate is { } due && due < inv.Date)
                throw new DomainException("تاريخ الاستحقاق قبل تاريخ الفاتورة.");
            var invoice = _documents.Create(InvoiceType, inv.Date, _companyId, _branchId,
                _currency, customer, dueDate);
            if (quotation is not null) invoice.ReferenceTo(quotation.Id);
            // lineNo is one-based and appears only in messages. Any failing line throws before
            // approval, numbering or posting.
            for (var n = 0; n < inv.Lines.Count; n++)
            {
                var l = inv.Lines[n];
                var lineNo = n + 1;
                // A null ItemId is looked up as an empty string, so it fails with the
                // undefined-item message.
                var item = _inventory.FindItem(l.ItemId ?? "")
                    ?? throw new DomainException($"السطر {lineNo}: صنف غير معرّف: {l.ItemId}");
                if (!StockItemKinds.IsGoods(item.Kind))
                    throw new DomainException($"السطر {lineNo}: {item.Name} خامة؛ الفاتورة تبيع الكتب.");
                if (!item.IsActive)
                    throw new DomainException($"السطر {lineNo}: الصنف {item.Id} موقوف.");
                if (l.Quantity <= 0m)
                    throw new DomainException($"السطر {lineNo}: الكمية موجبة.");
                if (l.UnitPrice <= 0m)
                    throw new DomainException(
                        $"السطر {lineNo}: سعر البيع موجب؛ النسخ المهداة لا تُصرف بفاتورة بيع.");
                // The tax rate comes from the line's tax category, with the policy default passed
                // in as the fallback argument.
                var documentLine = new DocumentLine(item.Id, l.Quantity, l.UnitPrice, l.Discount,
                    TaxCategories.RateFor(l.Tax, _policy.DefaultVatRate), l.Tax);
                // The discount is checked against Gross from the built line, so the line must
                // exist first. For example, if Gross yields 30, a discount of 30 passes and 30.01
                // fails.
                if (l.Discount < 0m || l.Discount > documentLine.Gross(_currency))
                    throw new DomainException($"السطر {lineNo}: الخصم بين صفر وقيمة السطر.");
                // The discount must already be rounded to the currency. For a currency that rounds
                // to two places, 1.005 rounds to a different value and is rejected.
                if (_currency.Round(l.Discount) != l.Discount)
                    throw new DomainException(
                        $"السطر {lineNo}: الخصم بدقة تتجاوز خانات {_currency.Code}.");
                invoice.AddLine(documentLine);
            }
            // This runs after every line is added, because it compares lines with each other
            // across the whole invoice.
            TaxCategories.EnsureOnePerItem(invoice.Lines);
            // Quotation limits are enforced before approval, so an over-quantity invoice is never
            // approved or numbered.
            if (quotation is not null) EnsureWithinQuotation(quotation, invoice);
            _documents.Approve(invoice);
            // The number is assigned before posting because every description and reference below
            // uses invoice.Number.
            _documents.AssignNumber(invoice);

            var credit = inv.Payment == SalePayment.Credit;
            // A credit sale passes the customer as party and no cash account. A cash sale passes
            // inv.TreasuryAccount as the Cash account. Both carry the invoice's Net, Tax and
            // Total.
            var revenue = _posting.Post(new AccountingEvent(
                    credit ? "Sale.Credit" : "Sale.Cash", inv.Date, _currency,
                    "Document", invoice.Id, "فاتورة بيع " + (credit ? "آجلة" : "نقدية") + " " + invoice.Number,
                    invoice.Number, customer)
                .WithAccount("Cash", credit ? null : inv.TreasuryAccount)
                .With("Net", invoice.Net).With("Tax", invoice.Tax).With("Gross", invoice.Total));

            // Each line is issued from the one chosen warehouse with the invoice id as source.
            // Return later finds these moves by that SourceId to price returned stock and to find
            // its location.
            var cost = 0m;
            foreach (var line in invoice.Lines)
                cost += _inventory.Issue(inv.Date, line.ItemId, warehouse.Id, line.Quantity,
                    "Document", invoice.Id, "صرف مبيعات " + invoice.Number);
            JournalEntry? cogs = null;
            // No COGS entry is posted when the issued value totals zero, and the tuple then
            // carries null.
            if (cost > 0m)
                cogs = _posting.Post(new AccountingEvent("Sale.COGS", inv.Date, _currency,
                    "Document", invoice.Id, "تكلفة مبيعات " + invoice.Number, invoice.Number, null)
                    .With("Cost", cost));

            // Linking the revenue entry number here is what later lets IsCredit, Invoices and
            // Return find the invoice's journal entry.
            _documents.Post(invoice, revenue.Number);
            return (invoice, revenue, cogs);
        });

    /// <summary>إجمالي السطور تحت عرض السعر لكل صنف ألا يزيد عما بقي منه؛ السطور تُجمَّع لأن الصنف
    /// الواحد قد يجيء في أكثر من سطر.</summary>
    private void EnsureWithinQuotation(Document quotation, Document invoice)
    {
        // Builds a map of item to remaining quotation quantity, keyed without regard to case, the
        // same way invoice lines are grouped below.
        var quoted = QuotationRules.Convertible(_documents, quotation, _currency)
            .ToDictionary(x => x.ItemId, x => x.Remaining, System.StringComparer.OrdinalIgnoreCase);
        // Quantities are summed per item before the check. With 10 remaining, lines of 6 and 5
        // give 11 and are rejected, even though each line alone fits.
        foreach (var byItem in invoice.Lines.GroupBy(l => l.ItemId, System.StringComparer.OrdinalIgnoreCase))
        {
            if (!quoted.TryGetValue(byItem.Key, out var remaining))
                throw new DomainException($"الصنف {byItem.Key} ليس في عرض السعر {quotation.Number}.");
            var quantity = byItem.Sum(l => l.Quantity);
            if (quantity > remaining)
                throw new DomainException($"الكمية المحوَّلة من {byItem.Key} ({quantity}) أكثر مما بقي في عرض السعر ({remaining}).");
        }
    }

    /// <summary>البيع آجل إن كان قيد الفاتورة قد رصد ذمة طرف.</summary>
    private bool IsCredit(Document invoice, Ledger ledger)
        => invoice.JournalEntryNumber is { } number
           && ledger.Get(number).Lines.Any(l => _posting.IsPartyAccount(l.AccountCode));

    /// <summary>مرتجعات البيع المرحّلة على هذه الفاتورة.</summary>
    private IEnumerable<Document> ReturnsOf(string invoiceId) => _documents.All
        .Where(d => d.Type.Code == ReturnType && d.Status == DocumentStatus.Posted
                    && d.References.Contains(invoiceId, System.StringComparer.Ordinal));

    /// <summary>ما بقي قابلاً للإرجاع من كل صنف في الفاتورة — ما بِيع ناقص المرتجع سابقاً.</summary>
    public IReadOnlyList<ReturnableItem> Returnable(string invoiceId)
    {
        // All earlier returns' lines are summed per item. Items never returned default to zero
        // below.
        var invoice = _documents.Get(invoiceId);
        var returned = ReturnsOf(invoiceId).SelectMany(d => d.Lines)
            .GroupBy(l => l.ItemId, System.StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity), System.StringComparer.OrdinalIgnoreCase);
        // Each row carries sold quantity, returned quantity and average unit gross. For example,
        // lines with 2 units at gross 20 and 3 units at gross 36 give 56 / 5 = 11.2.
        return invoice.Lines.GroupBy(l => l.ItemId, System.StringComparer.OrdinalIgnoreCase)
            .Select(g => new ReturnableItem(g.Key, g.Sum(l => l.Quantity),
                returned.GetValueOrDefault(g.Key),
                g.Sum(l => l.Gross(invoice.Currency)) / g.Sum(l => l.Quantity)))
            .ToList();
    }

    /// <summary>معاينة تسوية المرتجع قبل ترحيله.</summary>
    public ReturnSettlementResult PreviewReturn(
        string invoiceId,
        IReadOnlyList<(string ItemId, decimal Quantity)> quantities)
    {
        // Calls the same Settle as Return, with the same prior returns, but creates, posts and
        // moves nothing.
        var invoice = _documents.Get(invoiceId);
        return ReturnSettlement.Settle(invoice, ReturnsOf(invoiceId).ToList(), quantities, _currency);
    }

    /// <summary>مرتجع بيع على فاتورة مرحّلة: مستند مرتجع بسطور التسوية، وقيد يعكس الإيراد (ذمة
    /// العميل في الآجل، والصندوق الذي قبض الفاتورة في النقدي)، وإدخال المردود إلى موقع صرفه
    /// بمتوسط تكلفة صرفه في الفاتورة مع قيد التكلفة.</summary>
    public (Document ret, JournalEntry revenue, JournalEntry? cost) Return(SalesReturn r, Ledger ledger)
        => _transaction.Run("Return", () =>
        {
            // Find is used so that an unknown id produces a domain message rather than whatever
            // Get does.
            var invoice = _documents.Find(r.InvoiceDocumentId)
                ?? throw new DomainException("فاتورة غير معرّفة: " + r.InvoiceDocumentId);
            if (invoice.Type.Code != InvoiceType || invoice.Status != DocumentStatus.Posted)
                throw new DomainException(
                    "المرتجع على فاتورة بيع مرحّلة؛ المستند " + (invoice.Number ?? invoice.Id) + " ليس كذلك.");
            if (r.Date < invoice.Date)
                throw new DomainException("تاريخ المرتجع قبل تاريخ الفاتورة " + invoice.Number + ".");
            // Zero lines are dropped. Negative lines are kept and are judged only after grouping.
            var requested = r.Lines.Where(ch => ch.Quantity != 0).ToList();
            if (requested.Count == 0) throw new DomainException("المرتجع بلا كميات.");
            var available = Returnable(invoice.Id)
                .ToDictionary(x => x.ItemId, System.StringComparer.OrdinalIgnoreCase);
            // Only outgoing moves that Sell issued for this invoice, matched by SourceId, are used
            // to price the return.
            var issueMoves = _inventory.Moves
                .Where(m => m.SourceId == invoice.Id && m.QuantityOut > 0m).ToList();

            var costs = new List<(string ItemId, string LocationId, decimal Quantity, decimal Value)>();
            var quantitiesByItem = new List<(string ItemId, decimal Quantity)>();
            // Checks apply to each item's summed quantity. For example, lines of 4 and -1 for one
            // item sum to 3 and pass the sign check.
            foreach (var group in requested.GroupBy(y => y.ItemId, System.StringComparer.OrdinalIgnoreCase)
                                           .Select(g => (ItemId: g.Key, Quantity: g.Sum(x => x.Quantity))))
            {
                if (!available.TryGetValue(group.ItemId, out var item))
                    throw new DomainException($"الصنف {group.ItemId} ليس في الفاتورة {invoice.Number}.");
                if (group.Quantity < 0m)
                    throw new DomainException("كمية المرتجع من " + group.ItemId + " موجبة.");
                // Remaining is sold minus earlier posted returns, as computed by Returnable.
                if (group.Quantity > item.Remaining)
                    throw new DomainException(
                        $"المرتجع من {group.ItemId} ({group.Quantity}) أكثر مما بقي من المباع ({item.Remaining}).");
                quantitiesByItem.Add((item.ItemId, group.Quantity));
                var sold = issueMoves.Where(m => string.Equals(m.ItemId, group.ItemId, System.StringComparison.OrdinalIgnoreCase)).ToList();
                var soldQuantity = sold.Sum(m => m.QuantityOut);
                // Unit cost is the issued value over the issued quantity. Issuing 5 units worth 40
                // gives 8 per unit, so returning 2 units is valued at Round(16) = 16.
                var unitCost = soldQuantity > 0m ? sold.Sum(m => m.Value) / soldQuantity : 0m;
                // The location is taken from the first issue move. Sell issues every line from one
                // warehouse, so all of an invoice's moves share it.
                costs.Add((item.ItemId, sold.FirstOrDefault()?.LocationId
                    ?? throw new DomainException("لا صرف مخزني للصنف " + group.ItemId + " في الفاتورة."),
                    group.Quantity, _currency.Round(group.Quantity * unitCost)));
            }

            // Settle works from the validated per-item totals, not the raw request lines, and
            // supplies both the return lines and the tax adjustment.
            var settlement = ReturnSettlement.Settle(invoice,
                ReturnsOf(invoice.Id).ToList(), quantitiesByItem, _currency);

            // The return goes to the invoice's partner, carries no due date and passes the
            // settlement's tax adjustment.
            var ret = _documents.Create(ReturnType, r.Date, _companyId, _branchId,
                _currency, invoice.PartnerId, null, null, null, null, settlement.TaxAdjustment);
            ret.ReferenceTo(invoice.Id);
            foreach (var line in settlement.Lines) ret.AddLine(line);
            _documents.Approve(ret);
            _documents.AssignNumber(ret);
            // Decides which event type is posted and whether the party is passed, matching how the
            // invoice itself was posted.
            var credit = IsCredit(invoice, ledger);
            var note = string.IsNullOrWhiteSpace(r.Reason) ? "" : " — " + r.Reason.Trim();
            // النقدي يُردّ من الصندوق الذي قبض الفاتورة، كما في قيدها.
            var revenue = _posting.Post(new AccountingEvent(
                    credit ? "SaleReturn.Credit" : "SaleReturn.Cash", r.Date, _currency,
                    "Document", ret.Id, $"مرتجع مبيعات {ret.Number} من الفاتورة {invoice.Number}{note}",
                    ret.Number, credit ? invoice.PartnerId : null)
                .WithAccount("Cash", credit ? null : _posting.TreasuryOf(
                    ledger.Get(invoice.JournalEntryNumber!.Value)))
                .With("Net", ret.Net).With("Tax", ret.Tax).With("Gross", ret.Total));
            var inventoryValue = 0m;
            // Each returned quantity goes back into the location it was issued from, at the value
            // computed from the invoice's issue cost.
            foreach (var (itemId, locationId, returnedQuantity, value) in costs)
            {
                _inventory.Receive(r.Date, itemId, locationId, returnedQuantity, value,
                    "Document", ret.Id, "مرتجع مبيعات " + ret.Number);
                inventoryValue += value;
            }
            JournalEntry? cost = null;
            // No cost entry is posted when the returned stock value is zero, for example when the
            // invoice's issue moves carried no value.
            if (inventoryValue > 0m)
                cost = _posting.Post(new AccountingEvent("SaleReturn.Cost", r.Date, _currency,
                    "Document", ret.Id, "تكلفة مرتجع " + ret.Number, ret.Number, null)
                    .With("Cost", inventoryValue));
            // Links the return to its revenue entry number, as Sell does for the invoice.
            _documents.Post(ret, revenue.Number);
            return (ret, revenue, cost);
        });

    /// <summary>فواتير البيع ذات القيود مع طريقة الدفع (آجل إن رصد قيد الفاتورة ذمة طرف)،
    /// الأحدث قيداً أولاً.</summary>
    public IReadOnlyList<SalesInvoiceRow> Invoices(Ledger ledger)
    {
        // Lists only invoices that have a journal entry, newest entry number first. Payment type
        // is cash unless that entry touches a party account, and a null number is shown as an
        // empty string.
        var partyAccounts = _posting.PartyAccounts;
        return _documents.All
            .Where(d => d.Type.Code == InvoiceType && d.JournalEntryNumber.HasValue)
            .OrderByDescending(d => d.JournalEntryNumber)
            .Select(d => new SalesInvoiceRow(d.Id, d.Number ?? "", d.Date, d.PartnerId,
                ledger.Get(d.JournalEntryNumber!.Value).Lines.Any(l => partyAccounts.Contains(l.AccountCode))
                    ? SalePayment.Credit : SalePayment.Cash,
                d.Net, d.Tax, d.Total, d.JournalEntryNumber!.Value))
            .ToList();
    }

    /// <summary>ما بِيع من كل صنف في فترة من المستندات المرحّلة: الكمية المباعة بالفواتير ناقص
    /// المرتجعات، وكمية مبيعات الأمانة (CSAL) منفصلة، وصافي الإيراد بعد الخصم بعملة كل مستند
    /// والمرتجعات تنقصه؛ الأعلى إيراداً أولاً.</summary>
    public IReadOnlyList<ItemSalesRow> SalesByItem(DateOnly? from = null, DateOnly? to = null)
        => _documents.All
            .Where(d => d.Status == DocumentStatus.Posted
                        && d.Type.Code is InvoiceType or ConsignmentSaleType or ReturnType or "POSI"
                        && (from is null || d.Date >= from.Value)
                        && (to is null || d.Date <= to.Value))
            .SelectMany(d => d.Lines.Select(l => (IsConsignment: d.Type.Code == ConsignmentSaleType,
                Sign: d.Type.Code == ReturnType ? -1m : 1m, Line: l, d.Currency)))
            .GroupBy(x => x.Line.ItemId, System.StringComparer.OrdinalIgnoreCase)
            .Select(g => new ItemSalesRow(g.Key,
                g.Where(x => !x.IsConsignment).Sum(x => x.Sign * x.Line.Quantity),
                g.Where(x => x.IsConsignment).Sum(x => x.Line.Quantity),
                g.Sum(x => x.Sign * x.Line.Net(x.Currency))))
            .OrderByDescending(r => r.NetRevenue)
            .ToList();
}
