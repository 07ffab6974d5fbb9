using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>سطر مصروف: حساب ومبلغ ووصف اختياري.</summary>
public sealed record ExpenseLine(string AccountCode, decimal Amount, string? Description = null);
