namespace PublishingERP.Application;

using PublishingERP.Domain;

/// A quotation offered to a customer: checked, approved, numbered and posted as one document.
/// The sale it proposes is taken up later by the invoices that convert it.
public sealed partial class QuotationOperations
{
    private readonly DocumentService _documents;
    private readonly InventoryEngine _inventory;
    private readonly AccountingPolicy _policy;
    private readonly PartyRegistry _parties;
    private readonly UnitOfWork _transaction;
    private readonly Currency _currency;
    private readonly string _companyId;
    private readonly string _branchId;

    public QuotationOperations(DocumentService documents, InventoryEngine inventory,
        AccountingPolicy policy, PartyRegistry parties, UnitOfWork transaction,
        Currency baseCurrency, string companyId, string branchId)
    {
        _documents = documents;
        _inventory = inventory;
        _policy = policy;
        _parties = parties;
        _transaction = transaction;
        _currency = baseCurrency;
        _companyId = companyId;
        _branchId = branchId;
    }

    public Document Quote(Quotation q) => _transaction.Run("Quote", () =>
    {
        // A blank code means a quotation to no named customer; a given code is trimmed before
        // lookup.
        var customerCode = string.IsNullOrWhiteSpace(q.CustomerCode) ? null : q.CustomerCode.Trim();
        if (customerCode is not null)
        {
            var party = _parties.Find(customerCode)
                ?? throw new DomainException($"طرف غير معرّف: {customerCode}");
            // An inactive customer blocks new offers, though its existing quotations stay listed.
            if (!party.IsActive) throw new DomainException($"الطرف {party.Code} موقوف؛ لا يُعرض عليه سعر جديد.");
        }
        if (q.Lines.Count == 0) throw new DomainException("عرض السعر بلا سطور.");
        // Expiry on the quotation date itself is allowed; only an earlier one is refused.
        if (q.ValidUntil is { } s && s < q.Date) throw new DomainException("تاريخ انتهاء الصلاحية قبل تاريخ العرض.");

        // The document is created before line checks; a failure throws inside the unit of work,
        // which is meant to discard it.
        var doc = _documents.Create(QuotationType, q.Date, _companyId, _branchId, _currency,
            customerCode, q.ValidUntil);

        for (var i = 0; i < q.Lines.Count; i++)
        {
            var row = q.Lines[i];
            // Messages number lines from one, as the user sees them.
            var n = i + 1;

            var item = _inventory.FindItem(row.ItemId ?? "")
                ?? throw new DomainException($"السطر {n}: صنف غير معرّف: {row.ItemId}");
            if (!StockItemKinds.IsGoods(item.Kind))
                throw new DomainException($"السطر {n}: {item.Name} خامة؛ عرض السعر للكتب.");
            if (!item.IsActive) throw new DomainException($"السطر {n}: الصنف {item.Id} موقوف.");
            if (row.Quantity <= 0) throw new DomainException($"السطر {n}: الكمية موجبة.");
            // A zero price is refused, so every line has worth for the discount bound below.
            if (row.UnitPrice <= 0) throw new DomainException($"السطر {n}: سعر العرض موجب.");

            var line = new DocumentLine(item.Id, row.Quantity, row.UnitPrice, row.Discount,
                TaxCategories.RateFor(row.Tax, _policy.DefaultVatRate), row.Tax);
            // A fixed amount cannot exceed the line's own worth, whatever the rate — a line is
            // never sold for less than nothing because a discount was stated for it.
            if (row.Discount < 0 || row.Discount > line.Gross(_currency))
                throw new DomainException($"السطر {n}: الخصم بين صفر وقيمة السطر.");
            // A discount is money, so it keeps the same currency precision the prices do.
            if (_currency.Round(row.Discount) != row.Discount)
                throw new DomainException($"السطر {n}: الخصم بدقة تتجاوز خانات {_currency.Code}.");
            doc.AddLine(line);
        }

        // Checked after all lines are added, since the rule spans lines of the same item.
        TaxCategories.EnsureOnePerItem(doc.Lines);
        // Approve, number, post in this order: a number is assigned only to an approved document,
        // and only a numbered one is posted.
        _documents.Approve(doc);
        _documents.AssignNumber(doc);
        _documents.Post(doc);
        return doc;
    });
}
