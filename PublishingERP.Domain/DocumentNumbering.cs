namespace PublishingERP.Domain;

/// <summary>
/// منظومة الترقيم (م-ن) خارج <see cref="DocumentService"/>: أنماط لكل نوع ومسلسل
/// لكل مفتاح محلول — حسابات صرفة، لا تفترض عن الأرقام سوى «غير مستعمل».
/// </summary>
public sealed class DocumentNumbering
{
    // مسلسل المستند لكل نمط ترقيم — {N…} داخل الرقم، مفتاح محلول بحسب النمط (م-ن).
    private readonly Dictionary<NumberingKey, int> _counters = new();

    // نمط ترقيم المستند لكل نوع (م-ن) — قالب يجمع {P} (بادئة النوع) و{B} (الفرع) و{Y}/{YY}
    // (السنة) و{M} (الشهر) والمسلسل {N…}؛ كل نوع مسلسله المستقل.
    private readonly Dictionary<string, NumberPattern> _patterns = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns a copy, so a snapshot is not changed by later numbering.
    /// </summary>
    internal Dictionary<NumberingKey, int> CaptureCounters() => new(_counters);

    /// <summary>
    /// The copy keeps case-insensitive type codes, so lookups after a restore behave as before.
    /// </summary>
    internal Dictionary<string, NumberPattern> CapturePatterns() => new(_patterns, StringComparer.OrdinalIgnoreCase);

    internal void RestoreCounters(Dictionary<NumberingKey, int> counters)
    {
        // Restore replaces the whole state; keys created after the capture are dropped.
        _counters.Clear();
        foreach (var (key, value) in counters) _counters[key] = value;
    }

    internal void RestorePatterns(Dictionary<string, NumberPattern> patterns)
    {
        _patterns.Clear();
        foreach (var (code, pattern) in patterns) _patterns[code] = pattern;
    }

    // نمط ترقيم المستند لكل نوع (م-ن): ما عُيِّن له، وإلا النمط الافتراضي العام.
    public NumberPattern For(string typeCode) =>
        _patterns.TryGetValue(typeCode, out var p) ? p : NumberPattern.Default;

    /// <summary>
    /// A new pattern does not reset existing counters: a key that the new pattern resolves to again
    /// keeps its last value.
    /// </summary>
    internal void Set(string typeCode, NumberPattern pattern) => _patterns[typeCode] = pattern;

    /// <summary>
    /// الرقم التالي للنوع بنمطه، ويُقدَّم عدّاده. المسلسل لكل شركة على حدة، ولكل فرع
    /// وسنة حيث يحويهما النمط (م-ن).
    /// </summary>
    public string Next(DocumentType type, string companyId, string branchId, DateOnly date,
        Func<string, bool> taken)
    {
        var (rendered, last, key) = Compute(For(type.Code), type, companyId, branchId, date, taken);
        // Only the counter of the resolved key advances, and it records the number actually
        // issued, including skipped used values.
        _counters[key] = last;
        return rendered;
    }

    /// <summary>الرقم التالي بالنمط المعطى دون تقديم العدّاد — للمعاينة.</summary>
    public string Peek(NumberPattern pattern, DocumentType type, string companyId, string branchId, DateOnly date,
        Func<string, bool> taken)
    {
        // Peek reads the counter without writing, so two previews can show the same number that
        // only one assignment will get.
        return Compute(pattern, type, companyId, branchId, date, taken).Rendered;
    }

    /// <summary>الرقم التالي من النمط: المفتاح المحلول، فالمسلسل، فالرقم مركَّبًا.</summary>
    private (string Rendered, int Last, NumberingKey Key) Compute(NumberPattern pattern, DocumentType type,
        string companyId, string branchId, DateOnly date, Func<string, bool> taken)
    {
        var key = pattern.KeyFor(type, companyId, branchId, date.Year);
        // A missing key leaves last at 0, so the first number is 1.
        _counters.TryGetValue(key, out var last);
        // This loop bounds the skipping of used numbers: after 100,000 taken candidates in a row
        // it throws instead of looping without end.
        for (var guard = 0; guard < 100_000; guard++)
        {
            last++;
            var rendered = pattern.Render(type, branchId, date, last);
            if (!taken(rendered)) return (rendered, last, key);
        }
        throw new DomainException($"نمط الترقيم «{pattern.Template}» لا يُنتج رقمًا غير مستعمل للنوع {type.Code}.");
    }
}
