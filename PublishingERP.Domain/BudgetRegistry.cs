namespace PublishingERP.Domain;

/// <summary>سطر موازنة إنفاقية: حساب × سنة × شهر × قيمة</summary>
public sealed record BudgetLine(string AccountCode, int Year, int Month, decimal Amount);

/// <summary>سجل الموازنة في حالة المنشأة، مفهرس بالحساب والسنة والشهر.</summary>
public sealed class BudgetRegistry : IChangeTracking, ITransactional
{
    private readonly Dictionary<(string AccountCode, int Year, int Month), BudgetLine> _lines = new();

    /// <summary>النسخة المقبولة آخر مرة — أساس رصد التغييرات.</summary>
    private Dictionary<(string AccountCode, int Year, int Month), BudgetLine> _accepted = new();

    /// <summary>كل الموازنة — للقراءة والعرض والترحيل.</summary>
    public IReadOnlyCollection<BudgetLine> All => _lines.Values;

    /// <summary>الموازنة في الخانة؛ صفر إن لم تُضبط.</summary>
    public decimal Of(string accountCode, int year, int month) =>
        _lines.TryGetValue((Key(accountCode), year, month), out var line) ? line.Amount : 0m;

    /// <summary>موازنة حساب سنة كاملة (كل شهورها).</summary>
    public decimal YearTotal(string accountCode, int year) =>
        Enumerable.Range(1, 12).Sum(m => Of(accountCode, year, m));

    /// <summary>هل ضُبطت موازنة لهذه السنة (بأي حساب أو شهر)؟</summary>
    public bool HasYear(int year) => _lines.Values.Any(l => l.Year == year);

    /// <summary>سنوات ضُبطت فيها موازنة — للقراءة والعرض.</summary>
    public IReadOnlyCollection<int> Years => _lines.Values.Select(l => l.Year).Distinct().OrderBy(y => y).ToList();

    /// <summary>مدخل ضبط/تصحيح. قيمة صفر تحذف السطر.</summary>
    internal void Put(BudgetLine line)
    {
        // The account code is trimmed and upper-cased, so " c1 " and "C1" address the same slot; a
        // null code becomes the empty key.
        var k = (Key(line.AccountCode), line.Year, line.Month);
        // A zero amount removes the slot entirely, so the map never holds zero lines and Of
        // returns 0 for them anyway.
        if (line.Amount == 0m)
            _lines.Remove(k);
        else
            _lines[k] = line with { AccountCode = k.Item1 };
    }

    /// <summary>تحميل الحالة الكاملة — للمنسق عند فتح الملف.</summary>
    internal void Load(IEnumerable<BudgetLine> lines)
    {
        // Loading is only allowed into an empty registry, so a reload can never merge two files or
        // leave stale lines behind.
        if (_lines.Count > 0) throw new DomainException("لا تُحمَّل الموازنة فوق موازنة قائمة.");
        foreach (var l in lines) _lines[(Key(l.AccountCode), l.Year, l.Month)] = l;
        // The loaded state becomes the accepted baseline, so a freshly opened file reports no
        // changes.
        _accepted = new(_lines);
    }

    private static string Key(string code) => (code ?? "").Trim().ToUpperInvariant();

    void IChangeTracking.CollectChanges(ChangeSet changes)
    {
        // سطر جديد أو معدّل يُرسل بنسخته الحالية؛ سطر حُذف يُرسل بقيمة صفر.
        foreach (var (k, c) in _lines)
            if (!_accepted.TryGetValue(k, out var a) || a != c) changes.Budget.Add(c);
        // A removed line is reported as a copy of the last accepted line with Amount zero,
        // matching what Put treats as a deletion.
        foreach (var (k, c) in _accepted)
            if (!_lines.ContainsKey(k)) changes.Budget.Add(c with { Amount = 0m });
    }

    /// <summary>
    /// The accepted baseline is a copy, so later edits to _lines keep showing as changes until the
    /// next accept.
    /// </summary>
    void IChangeTracking.AcceptChanges() => _accepted = new(_lines);

    /// <summary>التراجع: نسخة وإرجاع.</summary>
    object ITransactional.Capture() => new Snapshot(_lines.ToArray());
    void ITransactional.Restore(object state)
    {
        // Restore replaces everything, so lines added after the capture disappear; the accepted
        // baseline is left as it was.
        _lines.Clear();
        foreach (var kv in ((Snapshot)state).Lines) _lines[kv.Key] = kv.Value;
    }

    /// <summary>
    /// The snapshot holds an array copy of the pairs, so later edits to the dictionary do not alter
    /// it.
    /// </summary>
    private sealed record Snapshot(KeyValuePair<(string, int, int), BudgetLine>[] Lines);
}
