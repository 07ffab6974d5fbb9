namespace PublishingERP.Domain;

/// <summary>
/// نسخة ملموسة ناتجة عن طبع لعمل واحد، باسمها ورقمها القياسي وعدد نسخ طبعتها.
/// لكل نسخة رقم مخزون خاص بها.
/// </summary>
public sealed record Edition(
    string Id,
    string BookId,
    string Name,
    string? Isbn,
    int PrintRun,
    string StockItemId,
    string? EnglishName = null);
