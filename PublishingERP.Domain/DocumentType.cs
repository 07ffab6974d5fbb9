using System;
using System.Collections.Generic;
using System.Linq;

namespace PublishingERP.Domain;

/// <summary>
/// نوع المستند: رمزه واسمه وبادئة رقمه ونوع الحدث المحاسبي، وهل يتطلب اعتمادًا.
/// </summary>
public sealed record DocumentType(string Code, string Name, string NumberPrefix, string AccountingEventType = "", bool RequiresApproval = true);

/// <summary>
/// فئة ضريبة السطر. تُخزَّن بالسلسلة القصيرة (<see cref="Code"/>)، و<see cref="Parse"/>/<see cref="Code"/> معكوسان.
/// الفئة صفة السطر (<see cref="DocumentLine"/>) لا الصنف.
/// </summary>
public static class TaxCategories
{
    /// <summary>ترتيب كل الفئات.</summary>
    public static readonly IReadOnlyList<TaxCategory> All = [TaxCategory.Standard, TaxCategory.ZeroRated, TaxCategory.Exempt, TaxCategory.OutOfScope];

    /// <summary>السلسلة المخزَّنة للفئة.</summary>
    public static string Code(TaxCategory c) => c switch
    {
        TaxCategory.ZeroRated => "zero",
        TaxCategory.Exempt => "exempt",
        TaxCategory.OutOfScope => "outside",
        _ => "standard",
    };

    /// <summary>عكس <see cref="Code"/>. الفارغ يعني الفئة العامة، وغيره من القيم المجهولة خطأ تحقق.</summary>
    public static TaxCategory Parse(string? code) => (code ?? "").Trim().ToLowerInvariant() switch
    {
        "standard" or "" => TaxCategory.Standard,
        "zero" => TaxCategory.ZeroRated,
        "exempt" => TaxCategory.Exempt,
        "outside" => TaxCategory.OutOfScope,
        _ => throw new DomainException($"فئة ضريبة غير معروفة: {code}"),
    };

    /// <summary>لكل صنف داخل المستند فئة ضريبة واحدة.</summary>
    public static void EnsureOnePerItem(IEnumerable<DocumentLine> lines)
    {
        // Lines are grouped by item id, ignoring case. One item with a Standard line and a Zero
        // line fails, while two Standard lines of the same item pass.
        var mixed = lines.GroupBy(l => l.ItemId, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(g => g.Select(l => l.TaxCategory).Distinct().Count() > 1);
        if (mixed != null)
            throw new DomainException($"الصنف {mixed.Key} في المستند بفئتي ضريبة مختلفتين؛ اجعل سطوره بفئة واحدة.");
    }

    /// <summary>نسبة فئة السطر: النسبة العامة لـ<see cref="TaxCategory.Standard"/>، وصفر لغيرها.</summary>
    public static decimal RateFor(TaxCategory c, decimal standardRate) => c == TaxCategory.Standard ? standardRate : 0m;
}
