using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// حزمة بلد: رمزه وعملته، ودليل الحسابات المقترح وربط الأدوار بحساباته عند الإعداد الأول.
/// </summary>
public interface ICountryPack
{
    /// <summary>رمز البلد بحرفين كبيرين.</summary>
    string Code { get; }

    /// <summary>العملة المحلية وعدد منازلها العشرية.</summary>
    Currency Currency { get; }

    /// <summary>دليل الحسابات المقترح، الآباء قبل الأبناء.</summary>
    IReadOnlyList<Account> SuggestedChart { get; }

    /// <summary>الدور المحاسبي ← رمز الحساب في الدليل المقترح.</summary>
    IReadOnlyDictionary<string, string> SuggestedMapping { get; }
}
