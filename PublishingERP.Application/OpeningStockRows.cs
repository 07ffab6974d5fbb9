using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>سطر رصيد أول المدة — الصنف والمكان والكمية والقيمة.</summary>
public sealed record OpeningStockLine(string ItemId, string LocationId, decimal Quantity, decimal Value);

/// <summary>
/// مطابقة حساب من حسابات رصيد أول المدة: ما في القيد الافتتاحي مقابل ما في سطور الأصناف.
/// </summary>
public sealed record OpeningStockCheck(string Role, string AccountCode, string AccountName, decimal InOpeningEntry, decimal InLines)
{
    /// <summary>ما في القيد زائدًا عمّا في السطور — صفر إذا تطابقا تمامًا.</summary>
    public decimal Difference => InOpeningEntry - InLines;

    /// <summary>
    /// Exact decimal equality, so a difference of 0.01 already counts as a mismatch.
    /// </summary>
    public bool Matches => Difference == 0m;
}
