namespace PublishingERP.Domain;

/// <summary>
/// حساب في الدليل: رمز، واسم، ونوع، وحساب أب اختياري.
/// </summary>
public sealed record Account(
    string Code,
    string Name,
    AccountType Type,
    bool IsPostable = false,
    string? ParentCode = null,
    string? EnglishName = null)
{
    /// <summary>الطبيعة العادية للحساب (الأصول والمصروفات مدينة؛ البقيّة دائنة).</summary>
    public Side NaturalSide => Type is AccountType.Asset or AccountType.Expense ? Side.Debit : Side.Credit;
}
