/*
 * Moves stock between two of the house's own warehouses as one TRN document, and lists the
 * transfers already posted. Transfer runs inside a UnitOfWork run. It checks both locations and
 * authorizes the user against the source, then builds the document line by line against the source
 * balance. It then approves and numbers the document, records one inventory transfer per line
 * tagged with the document id, and posts the document. Transfers rebuilds each posted document's
 * source, destination, value and description from the inventory moves carrying that id.
 */
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>إذن <c>TRN</c>: ينقل من رصيد مخزن إلى رصيد مخزن من مخازن الدار.</summary>
public sealed class TransferOperations
{
    public const string TransferType = "TRN";

    private readonly DocumentService _documents;
    private readonly InventoryEngine _inventory;
    private readonly UnitOfWork _transaction;
    private readonly Currency _currency;
    private readonly string _companyId;
    private readonly string _branchId;

    public TransferOperations(DocumentService documents, InventoryEngine inventory, UnitOfWork transaction, Currency baseCurrency, string companyId, string branchId)
    {
        _documents = documents;
        _inventory = inventory;
        _transaction = transaction;
        _currency = baseCurrency;
        _companyId = companyId;
        _branchId = branchId;
    }

    /// <summary>
    /// The run is named "Transfer", the same key that PermissionGuard maps to the Inventory
    /// permission.
    /// </summary>
    public Document Transfer(StockTransfer t) => _transaction.Run(nameof(Transfer), () =>
    {
        var from = Own(t.FromLocationId, "المصدر");
        var to = Own(t.ToLocationId, "الوجهة");
        // Only the source is passed to the warehouse restriction, so a restricted keeper can send
        // out of their store but not pull from another.
        _transaction.AuthorizeLocation(nameof(Transfer), from.Id);
        // Ids are compared ignoring case, so "wh-a" and "WH-A" count as the same store.
        if (string.Equals(from.Id, to.Id, StringComparison.OrdinalIgnoreCase))
        {
            throw new DomainException("مخزن المصدر والوجهة واحد.");
        }
        if (t.Lines.Count == 0)
        {
            throw new DomainException("إذن التحويل بلا سطور.");
        }

        var document = _documents.Create(TransferType, t.Date, _companyId, _branchId, _currency);

        for (var i = 0; i < t.Lines.Count; i++)
        {
            var line = t.Lines[i];
            // One-based, so messages number lines as the user entered them.
            var ordinal = i + 1;
            var item = _inventory.FindItem(line.ItemId ?? "")
                       ?? throw new DomainException($"السطر {ordinal}: صنف غير معرّف: {line.ItemId}");
            if (line.Quantity <= 0)
            {
                throw new DomainException($"السطر {ordinal}: الكمية موجبة.");
            }
            // Each line is compared with the source balance as it stands before any of this
            // document's moves are recorded.
            var available = _inventory.QuantityAt(item.Id, from.Id);
            if (line.Quantity > available)
            {
                throw new DomainException($"السطر {ordinal}: رصيد {item.Name} في {from.Name} هو {available} والمطلوب {line.Quantity}.");
            }
            // Lines carry no price; the value shown later comes from the inventory moves.
            document.AddLine(new DocumentLine(item.Id, line.Quantity, UnitPrice: 0));
        }

        _documents.Approve(document);
        // The number must exist before the loop below, because every move's description ends with
        // it.
        _documents.AssignNumber(document);

        // With a blank description and stores named A and B, each move reads "تحويل A ← B
        // (number)".
        var description = string.IsNullOrWhiteSpace(t.Description) ? $"تحويل {from.Name} ← {to.Name}" : t.Description.Trim();
        foreach (var line in document.Lines)
        {
            // The source type "Document" and the document id are the keys that Transfers groups
            // moves by.
            _inventory.Transfer(t.Date, line.ItemId, from.Id, to.Id, line.Quantity,
                sourceType: "Document", sourceId: document.Id,
                description: $"{description} ({document.Number})");
        }
        _documents.Post(document);
        return document;
    });

    private StockLocation Own(string? id, string what)
    {
        var location = _inventory.FindLocation((id ?? "").Trim()) ?? throw new DomainException($"مخزن {what} غير معرّف: {id}");
        if (location.Kind != LocationKind.Own)
        {
            throw new DomainException($"{location.Name} موقع أمانة لدى موزع؛ التسليم إليه بمستند الأمانة لا بالتحويل.");
        }
        // The transit store is recognised by this fixed id, ignoring case, even though its kind is
        // Own.
        if (string.Equals(location.Id, "WH-TRANSIT", StringComparison.OrdinalIgnoreCase))
        {
            throw new DomainException("«في الطريق» لا يُحوَّل منه ولا إليه إلا بالشحن والاستلام.");
        }
        return location;
    }

    /// <summary>سجل إذونات التحويل المرحَّلة.</summary>
    public IReadOnlyList<TransferRow> Transfers()
    {
        // Moves of every document type are grouped here, and each posted TRN document then looks
        // up its own group by id.
        var moves = _inventory.Moves
            .Where(m => m.SourceType == "Document")
            .GroupBy(m => m.SourceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        // Numbers sort as ordinal strings, so "10" comes before "9".
        return _documents.All
            .Where(d => d.Type.Code == TransferType && d.Status == DocumentStatus.Posted)
            .OrderBy(d => d.Number, StringComparer.Ordinal)
            .Select(d =>
            {
                // A document with no recorded moves yields empty locations and description and a
                // value of zero.
                var rows = moves.GetValueOrDefault(d.Id) ?? [];
                var outs = rows.Where(m => m.QuantityOut > 0).ToList();
                var ins = rows.Where(m => m.QuantityIn > 0).ToList();
                // Source and destination come from the first outgoing and first incoming move.
                // Quantity sums the document lines, and value sums the outgoing moves.
                return new TransferRow(
                    d.Id, d.Number ?? "", d.Date,
                    FromLocationId: outs.FirstOrDefault()?.LocationId ?? "",
                    ToLocationId: ins.FirstOrDefault()?.LocationId ?? "",
                    Quantity: d.Lines.Sum(l => l.Quantity),
                    Value: outs.Sum(m => m.Value),
                    Description: ins.FirstOrDefault()?.Description ?? "");
            })
            .ToList();
    }
}
