/*
 * Records physical stock counts as draft stocktake documents at an own location. Each draft holds
 * one line per item whose count differs from the book quantity, priced at average cost. On
 * approval, the draft moves stock in or out and posts one accounting event that splits shortage
 * and surplus between goods and other materials. Save, Approve and Cancel each run inside a named
 * unit of work and authorize the location. Approve and Cancel reach the document only through
 * Draft.
 */
using PublishingERP.Domain;

namespace PublishingERP.Application;

public sealed record StocktakeCount(string ItemId, decimal Counted);

public sealed class StocktakeOperations
{
    /// <summary>
    /// Type code used both when creating documents and in every filter and check below.
    /// </summary>
    public const string Type = "STK";

    readonly DocumentService _documents;
    readonly InventoryEngine _inventory;
    readonly PostingEngine _posting;
    readonly UnitOfWork _transaction;
    readonly Currency _currency;
    readonly string _companyId;
    readonly string _branchId;

    public StocktakeOperations(
        DocumentService documents, InventoryEngine inventory, PostingEngine posting,
        UnitOfWork transaction, Currency currency, string companyId, string branchId)
    {
        // Inventory costs and posted amounts must share one currency, so a mismatch is refused at
        // construction.
        if (inventory.ValuationCurrency != currency)
            throw new DomainException($"عملة تقييم المخزون ({inventory.ValuationCurrency}) غير عملة الشركة ({currency}).");

        _documents = documents; _inventory = inventory; _posting = posting;
        _transaction = transaction; _currency = currency;
        _companyId = companyId; _branchId = branchId;
    }

    /// <summary>
    /// Oldest drafts come first, and ties on date are broken by ordinal Id so the order is stable.
    /// </summary>
    public IReadOnlyList<Document> Pending() => _documents.All
        .Where(d => d.Type.Code == Type && d.Status == DocumentStatus.Draft)
        .OrderBy(d => d.Date).ThenBy(d => d.Id, StringComparer.Ordinal)
        .ToList();

    /// <summary>
    /// Numbers are compared as text, so unless they are padded, "9" lists before "10".
    /// </summary>
    public IReadOnlyList<Document> Posted() => _documents.All
        .Where(d => d.Type.Code == Type && d.Status == DocumentStatus.Posted)
        .OrderByDescending(d => d.Number, StringComparer.Ordinal)
        .ToList();

    public Document Save(DateOnly date, string locationId, IReadOnlyList<StocktakeCount> counts, string? notes = null)
    {
        return _transaction.Run("SaveStocktake", () =>
        {
            var location = _inventory.Location(locationId);
            // Only Own locations can be counted; any other kind is rejected here.
            if (location.Kind != LocationKind.Own)
                throw new DomainException(
                    $"الموقع «{location.Name}» موقع أمانة؛ الأمانة تُسوّى بكشف مبيعات الموزع وارتجاعه لا بورقة جرد.");
            _transaction.AuthorizeLocation("SaveStocktake", location.Id);

            // Duplicates are matched case-insensitively, so "ab1" and "AB1" are the same item and
            // the sheet fails before any document is created.
            var dupe = counts.GroupBy(o => o.ItemId, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
            if (dupe != null)
                throw new DomainException($"الصنف {dupe.Key} معدود مرتين في ورقة واحدة.");

            var document = _documents.Create(Type, date, _companyId, _branchId, _currency,
                notes: notes, locationId: location.Id);

            foreach (var count in counts)
            {
                // A count of zero is allowed and means the whole book quantity is missing.
                if (count.Counted < 0)
                    throw new DomainException($"المعدود من {count.ItemId} لا يكون سالبًا.");
                var item = _inventory.Items.FirstOrDefault(i => string.Equals(i.Id, count.ItemId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new DomainException($"صنف غير معرّف: {count.ItemId}");

                // Variance is counted minus book quantity. Counted 8 against 10 on the books gives
                // -2, a shortage line; counted 12 gives +2, a surplus line. The unit price is the
                // average cost at save time.
                var variance = count.Counted - _inventory.QuantityAt(item.Id, location.Id);
                if (variance == 0) continue;

                document.AddLine(new DocumentLine(item.Id, variance, _inventory.AverageCost(item.Id)));
            }

            // A sheet with no differences, including an empty one, is refused, so every draft has
            // at least one line.
            if (document.Lines.Count == 0)
                throw new DomainException("لا فرق في هذا الجرد: المعدود يطابق الدفتري، فلا تسوية.");

            return document;
        });
    }

    /// <summary>
    /// The document is approved and numbered before stock moves, so memos and the entry carry the
    /// number.
    /// </summary>
    public (Document Document, JournalEntry Entry) Approve(string documentId)
    {
        return _transaction.Run("ApproveStocktake", () =>
        {
            var document = Draft(documentId);
            // الفرق الموجب يدخل والسالب يخرج، ولا دخول ولا خروج خارج موقع محدد.
            var location = document.LocationId ?? throw new DomainException(
                $"مسودة الجرد {document.Id} بلا موقع.");
            _transaction.AuthorizeLocation("ApproveStocktake", location);
            _documents.Approve(document);
            _documents.AssignNumber(document);

            decimal shortageBooks = 0, shortageMaterials = 0, surplusBooks = 0, surplusMaterials = 0;
            foreach (var line in document.Lines)
            {
                var item = _inventory.Items.First(i => string.Equals(i.Id, line.ItemId, StringComparison.OrdinalIgnoreCase));
                // A line of -2 at 12.345 is valued at 24.69 after rounding.
                var value = _currency.Round(Math.Abs(line.Quantity) * line.UnitPrice);
                var memo = $"تسوية جرد {document.Number}";

                if (line.Quantity < 0)
                {
                    // The issue quantity is made positive. A shortage adds the cost that IssueAt
                    // returns, while a surplus adds the computed value itself.
                    var cost = _inventory.IssueAt(document.Date, item.Id, location, -line.Quantity, value, "Document", document.Id, memo);
                    // IsGoods decides whether the amount goes to the Books or the Materials key.
                    if (StockItemKinds.IsGoods(item.Kind)) shortageBooks += cost;
                    else shortageMaterials += cost;
                }
                else
                {
                    _inventory.Receive(document.Date, item.Id, location, line.Quantity, value, "Document", document.Id, memo);
                    if (StockItemKinds.IsGoods(item.Kind)) surplusBooks += value;
                    else surplusMaterials += value;
                }
            }

            // One event is posted with all six keys, even when some are zero. The combined
            // Shortage and Surplus totals sit beside the split keys.
            var entry = _posting.Post(new AccountingEvent("Stocktake.Adjust", document.Date, _currency,
                    "Document", document.Id, $"تسوية جرد {document.Number}", documentNumber: document.Number)
                .With("Shortage.Books", shortageBooks)
                .With("Shortage.Materials", shortageMaterials)
                .With("Shortage", shortageBooks + shortageMaterials)
                .With("Surplus.Books", surplusBooks)
                .With("Surplus.Materials", surplusMaterials)
                .With("Surplus", surplusBooks + surplusMaterials));
            // The document is marked posted with the journal entry's number.
            _documents.Post(document, entry.Number);
            return (document, entry);
        });
    }

    public void Cancel(string documentId)
    {
        _transaction.Run("CancelStocktake", () =>
        {
            var document = Draft(documentId);
            // Authorization is checked only when the draft has a location.
            if (document.LocationId is { } location)
                _transaction.AuthorizeLocation("CancelStocktake", location);
            _documents.Cancel(document);
        });
    }

    Document Draft(string documentId)
    {
        var document = _documents.Find(documentId)
            ?? throw new DomainException($"مستند غير معرّف: {documentId}");
        // Messages fall back to Id because a document is numbered only on approval.
        if (document.Type.Code != Type)
            throw new DomainException($"المستند {document.Number ?? document.Id} ليس تسوية جرد.");
        if (document.Status != DocumentStatus.Draft)
            throw new DomainException($"تسوية الجرد {document.Number ?? document.Id} ليست مسودة تنتظر الاعتماد (حالتها {document.Status}).");
        return document;
    }
}
