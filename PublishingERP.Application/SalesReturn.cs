namespace PublishingERP.Application;

/// <summary>بند مرتجع: الصنف والكمية المرتجعة.</summary>
public sealed record SalesReturnLine(string ItemId, decimal Quantity);

/// <summary>
/// مرتجع بيع على فاتورة سابقة: التاريخ ومستند الفاتورة والبنود وسبب اختياري.
/// </summary>
public sealed record SalesReturn(DateOnly Date, string InvoiceDocumentId,
    IReadOnlyList<SalesReturnLine> Lines, string? Reason = null);

/// <summary>بند من فاتورة قابل للإرجاع: المباع والمرتجع السابق وسعر الفاتورة.</summary>
public sealed record ReturnableItem(string ItemId, decimal Sold, decimal Returned, decimal UnitPrice)
{
    /// <summary>
    /// Quantity still returnable is sold minus returned; with 10 sold and 3 returned, 7 remain.
    /// Nothing here stops it going negative.
    /// </summary>
    public decimal Remaining => Sold - Returned;
}
