namespace PublishingERP.Application;

using PublishingERP.Domain;

/// A quoted line whose remaining quantity can still be converted. The quoted price and
/// discount are per unit, so a partial conversion's share is an exact multiple of them.
public sealed record QuotedItem(
    string ItemId, decimal Quoted, decimal Converted,
    decimal UnitPrice, decimal DiscountPerUnit,
    TaxCategory Tax = TaxCategory.Exempt)
{
    /// <summary>
    /// Can go negative when invoices have converted more than was quoted; nothing here clamps it.
    /// </summary>
    public decimal Remaining => Quoted - Converted;
}

/// One quotation as the register and the listing report show it.
public sealed record QuotationRow(
    string DocumentId, string Number, DateOnly Date, string CustomerCode,
    DateOnly? ValidUntil, decimal Net, decimal Tax, decimal Total,
    decimal QuotedQuantity, decimal ConvertedQuantity)
{
    /// <summary>
    /// A quotation with zero quoted quantity is never fully converted, so it can still expire.
    /// </summary>
    public bool IsFullyConverted => QuotedQuantity > 0 && ConvertedQuantity >= QuotedQuantity;
    /// <summary>
    /// Any positive conversion short of the quoted total, including over-conversion only when
    /// quoted is zero.
    /// </summary>
    public bool IsPartlyConverted => ConvertedQuantity > 0 && !IsFullyConverted;

    /// An open quotation past its expiry. A fully converted one is done, not expired.
    public bool IsExpiredOn(DateOnly date) =>
        ValidUntil is { } v && date > v && !IsFullyConverted;
}

/// The quotation's reading of itself: what is left to convert. A quotation carries no
/// ownership of the document — it is read from the Document Service — but the arithmetic of
/// how much an invoice has converted is the quotation's law, and lives here once so that the
/// page that asks and the handler that checks agree.
public static class QuotationRules
{
    /// <summary>
    /// Must match QuotationOperations.QuotationType, or Get rejects the quotations Quote creates.
    /// </summary>
    public const string Type = "QUO";

    /// The approved invoices that reference the quotation. A draft, or one since voided,
    /// does not count: only an invoice the company still stands behind has converted
    /// anything. References are exact ids, never parsed back out of free text.
    public static IEnumerable<Document> InvoicesOf(DocumentService documents, string quotationId) =>
        documents.All.Where(d => d.Type.Code == "SINV" &&
            d.Status is DocumentStatus.Approved or DocumentStatus.Posted &&
            d.References.Contains(quotationId, StringComparer.Ordinal));

    /// The quantity of each item still open on the quotation.
    public static IReadOnlyList<QuotedItem> Convertible(DocumentService documents,
        Document quotation, Currency currency)
    {
        // Item ids are matched case-insensitively on both sides, so "B1" on an invoice converts
        // "b1" on the quotation.
        var converted = InvoicesOf(documents, quotation.Id)
            .SelectMany(d => d.Lines)
            .GroupBy(l => l.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity), StringComparer.OrdinalIgnoreCase);

        // Several lines of one item merge into a single convertible entry with summed quantity.
        return quotation.Lines
            .GroupBy(l => l.ItemId, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Quote rejects non-positive quantities, so this sum is positive for documents it
                // created; a zero sum would make the divisions below throw.
                var quoted = g.Sum(l => l.Quantity);
                // Per unit, so the share converted later is an exact multiple of these.
                var unitPrice = g.Sum(l => l.Gross(currency)) / quoted;
                // Example: two lines of 10 and 30 units with discounts 5 and 15 give 20 over 40, a
                // discount of 0.5 per unit.
                var discount = g.Sum(l => l.DiscountAmount) / quoted;
                // Only the first line's tax category is kept; Quote requires one category per
                // item, so they agree.
                return new QuotedItem(
                    g.Key, quoted, converted.GetValueOrDefault(g.Key),
                    unitPrice, discount, g.First().TaxCategory);
            })
            .ToList();
    }

    /// The quotation itself, or why it cannot be used as a source.
    public static Document Get(DocumentService documents, string quotationId)
    {
        // A missing id and a wrong type or status are reported separately, so the message says
        // which.
        var q = documents.Find(quotationId)
            ?? throw new DomainException($"عرض سعر غير معرّف: {quotationId}");
        if (q.Type.Code != Type || q.Status is not (DocumentStatus.Approved or DocumentStatus.Posted))
        {
            // The number is shown when assigned, falling back to the id.
            throw new DomainException($"المستند {q.Number ?? q.Id} ليس عرض سعر معتمدًا.");
        }

        return q;
    }
}
