namespace PublishingERP.Domain;

/// <summary>
/// عمل فكري قادر على تحمّل طبعات متعددة. لا يحمل رقمًا تجاريًا ولا خصائص مخزون — هي
/// للنسخة المطبوعة.
/// </summary>
public sealed record Book(
    string Id,
    string Title,
    string? AuthorPartyCode = null,
    string? OriginalLanguage = null,
    string? Notes = null,
    bool IsActive = true,
    string? EnglishName = null);
