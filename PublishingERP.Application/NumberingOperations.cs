using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>سطر صفحة الترقيم — النوع ونمطه وعيّنة ما سيصدر به وكم صدر تحته.</summary>
public sealed record NumberingRow(DocumentType Type, NumberPattern Pattern, bool IsDefault, string Sample, int Issued);

/// <summary>
/// أنماط الترقيم من شاشة الإدارة — لكل نوع مستند نمطه، وعيّنة ما سيصدر به، وعدد ما صدر تحته.
/// </summary>
public sealed class NumberingOperations
{
    private readonly DocumentService _documents;
    private readonly UnitOfWork _transaction;
    private readonly string _companyId;
    private readonly string _branchId;

    public NumberingOperations(DocumentService documents, UnitOfWork transaction, string companyId, string branchId)
    {
        _documents = documents;
        _transaction = transaction;
        _companyId = companyId;
        _branchId = branchId;
    }

    public NumberPattern PatternFor(string typeCode) => _documents.PatternFor(typeCode);

    /// <summary>الرقم الذي سيصدر الآن لمستند جديد بهذا النمط — دون أن يُحجز.</summary>
    public string Sample(DocumentType type, NumberPattern pattern, DateOnly date) =>
        _documents.PeekNumber(type, pattern, _companyId, _branchId, date);

    /// <summary>كم مستندًا مرقّمًا صدر في خلية هذا النمط لهذه السنة — المسودات بلا رقم لا تُحصى.</summary>
    private int Issued(DocumentType type, NumberPattern pattern, int year) =>
        _documents.All.Count(d => d.Number != null
                                  && string.Equals(d.Type.Code, type.Code, StringComparison.OrdinalIgnoreCase)
                                  && pattern.KeyFor(d.Type, d.CompanyId, d.BranchId, d.Date.Year) == pattern.KeyFor(type, _companyId, _branchId, year));

    /// <summary>كل الأنواع ونمط كل منها — المخصّص يظهر كما هو، غير المخصّص صيغته الافتراضية.</summary>
    public IReadOnlyList<NumberingRow> Rows(DateOnly today) =>
        _documents.Types.OrderBy(t => t.Code, StringComparer.Ordinal)
            .Select(t =>
            {
                var pattern = _documents.PatternFor(t.Code);
                // A type counts as default only when its pattern equals the default pattern; a
                // custom template that matches the default is shown as default too.
                return new NumberingRow(t, pattern, pattern == NumberPattern.Default, Sample(t, pattern, today), Issued(t, pattern, today.Year));
            })
            .ToList();

    public void SetPattern(string typeCode, string template) =>
        _transaction.Run("SetPattern", () => { _documents.SetPattern(typeCode, new NumberPattern(template)); return true; });

}
