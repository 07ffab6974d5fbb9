namespace PublishingERP.Domain;

/// <summary>موقع مخزون بنوعه، وقد يرتبط بشريك.</summary>
public sealed record StockLocation(
    string Id, string Name, LocationKind Kind, string? PartnerId = null, string? EnglishName = null);

/// <summary>امتدادات لأنواع الأصناف.</summary>
public static class StockItemKinds
{
    /// <summary>كل صنف عدا المادة الخام بضاعة.</summary>
    public static bool IsGoods(this StockItemKind kind) => kind != StockItemKind.RawMaterial;

    /// <summary>الأنواع التي لها طبعات: المنتج والوسيلة التعليمية.</summary>
    public static bool HasPrintings(this StockItemKind kind) => kind == StockItemKind.Book || kind == StockItemKind.EducationalAid;
}

/// <summary>
/// A null CartonQuantity or SalePrice means the value is not set, not zero.
/// </summary>
public sealed record StockItem(
    string Id, string Name, StockItemKind Kind, string? EditionId = null, string? Unit = null,
    decimal? SalePrice = null, string? Isbn = null, bool IsActive = true, string? EnglishName = null,
    int? CartonQuantity = null);
