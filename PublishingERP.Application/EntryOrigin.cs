namespace PublishingERP.Application;

/// <summary>مصدر القيد: نوعه والمستند الذي ولّده إن وُجد.</summary>
public sealed record EntryOrigin(
    EntryOriginKind Kind, string? DocumentId, string? DocumentType, string? DocumentNumber);
