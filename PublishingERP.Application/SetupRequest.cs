using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// طلب الإعداد الأول للشركة: الشركة وفرعها، البلد والعملة، سياسة تكاليف ما قبل
/// النشر، نسبة الضريبة، السنة المالية، والمدير الأول.
/// </summary>
public sealed record SetupRequest(
    string CompanyId,
    string CompanyName,
    string BranchId,
    ICountryPack Country,
    Currency Currency,
    PrePublicationCostPolicy? PrePublicationPolicy,
    decimal VatRate,
    int FiscalYear,
    string AdminUserId,
    string AdminDisplayName,
    string AdminPassword);
