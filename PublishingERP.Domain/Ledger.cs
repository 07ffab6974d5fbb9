using System;
using System.Collections.Generic;
using System.Linq;

namespace PublishingERP.Domain;

/// <summary>
/// دفتر الأستاذ — سجل القيود. القيود لا تُحذف؛ التعديل والإلغاء يُسجَّلان مراجعاتٍ.
/// هذا هو الذي يحكم إن كانت التقارير صحيحة، لأن كل تقرير يُشتقّ منه.
/// </summary>
public sealed class Ledger : ITransactional, IChangeTracking
{
    private readonly List<JournalEntry> _entries = new();
    private readonly List<JournalRevision> _revisions = new();   // تاريخ مراجعات القيود — لا يُمسّ بالتعديل
    private long _nextNumber = 1;

    /// <summary>
    /// Cache of non-cancelled entries, built lazily by Entries. Every path that adds, revises,
    /// cancels, loads or restores entries must reset it to null, or reports read a stale list.
    /// </summary>
    private List<JournalEntry>? _effective;

    /// <summary>القيود السارية — المُلغاة تبقى في السجل ولا تظهر للتقارير.</summary>
    public IReadOnlyList<JournalEntry> Entries =>
        _effective ??= _entries.Where(e => !e.IsCancelled).ToList();

    /// <summary>كل القيود بما فيها الملغاة — للإشراف والتدقيق.</summary>
    public IReadOnlyList<JournalEntry> All => _entries;

    // ----- تتبّع التغيّرات — ما تجاوز حدّ الحفظ الأخير -----

    // عدد القيود وتسلسل المراجعات وقت الحفظ الأخير.
    private int _accepted;
    private int _acceptedRevisions;

    void IChangeTracking.CollectChanges(ChangeSet changes)
    {
        // Entries are appended in number order, so everything past the count accepted at the last
        // save is new.
        changes.Entries.AddRange(_entries.Skip(_accepted));

        // المراجعات وأيّ قيد رُوجع منذ الحفظ. القيد المُراجَع بعد الحفظ يُعاد
        // كاملاً مع مراجعته.
        var fresh = _revisions.Skip(_acceptedRevisions).ToList();
        // Revisions are append-only, so the ones past the accepted count are exactly those made
        // since the save.
        changes.Revisions.AddRange(fresh);
        // Only entries numbered at or below the accepted count are added here; newer entries
        // already travel whole in Entries, and adding them again would save them twice.
        changes.RevisedEntries.AddRange(
            fresh.Select(r => r.EntryNumber).Distinct().Where(n => n <= _accepted).Select(Get));
    }

    void IChangeTracking.AcceptChanges()
    {
        _accepted = _entries.Count;
        _acceptedRevisions = _revisions.Count;
    }

    /// <summary>
    /// تحميل ما رُحِّل من قبل — يتحقّق من تسلسل القيود وتوازنها.
    /// متاح للتطبيق وحده (internal): لو أتاحه الـAPI العام لأمكن حقن قيود.
    /// </summary>
    internal void Load(IEnumerable<JournalEntry> entries, IEnumerable<JournalRevision>? revisions = null)
    {
        if (_entries.Count > 0)
            throw new DomainException("لا يُحمَّل الأستاذ فوق قيود قائمة.");

        // Sorting before the gap check lets input arrive in any order; numbers must then run 1, 2,
        // 3… with no gap or duplicate, e.g. 1, 2, 4 fails at position 3.
        _entries.AddRange(entries.OrderBy(e => e.Number));
        for (var i = 0; i < _entries.Count; i++)
        {
            if (_entries[i].Number != i + 1)
                throw new DomainException($"قيود الأستاذ المحمَّلة فيها فجوة عند القيد {i + 1}.");
            if (!_entries[i].IsBalanced)
                throw new DomainException($"القيد المحمَّل {_entries[i].Number} غير متوازن.");
        }

        // ما حُمِّل هو ما حُفظ أصلاً: المحمَّل = المعتمَد. بلا هذا لتبدّى التخزين
        // متّسخاً بعد كل فتح.
        _accepted = _entries.Count;

        // علامة العكس يُعاد بناؤها من القيود العكسية: القيد المعكوس يبقى معكوساً
        // بعد إعادة الفتح.
        foreach (var r in _entries.Where(e => e.ReversalOfEntryNumber is not null))
            Get(r.ReversalOfEntryNumber!.Value).MarkReversed(r.Number);

        // Revisions are ordered by entry then revision number, so RevisionsOf and the accepted
        // count see a stable sequence.
        _revisions.AddRange(revisions?.OrderBy(r => r.EntryNumber).ThenBy(r => r.Revision).ToArray()
            ?? Array.Empty<JournalRevision>());
        _acceptedRevisions = _revisions.Count;

        // Numbering continues right after the loaded entries, e.g. 40 loaded entries means the
        // next entry gets 41.
        _nextNumber = _entries.Count + 1;
        _effective = null;
    }

    /// <summary>تاريخ مراجعات قيد — التعديل والإلغاء.</summary>
    public IReadOnlyList<JournalRevision> RevisionsOf(long number) =>
        _revisions.Where(r => r.EntryNumber == number).OrderBy(r => r.Revision).ToList();

    /// <summary>كل المراجعات — للحفظ والتقارير.</summary>
    public IReadOnlyList<JournalRevision> Revisions => _revisions;

    /// <summary>
    /// Numbers are handed out here rather than in Append, so a caller must take a number first and
    /// append entries in that same order for Get's index lookup to stay direct.
    /// </summary>
    internal long NextNumber() => _nextNumber++;

    internal void Append(JournalEntry entry)
    {
        // لا نقبل قيداً غير متوازن أبداً — هذا أهم فحص في النظام كله.
        if (!entry.IsBalanced)
            throw new DomainException(
                $"قيد غير متوازن (مدين {entry.TotalDebit:0.00} / دائن {entry.TotalCredit:0.00}) — مصدره {entry.SourceType}:{entry.SourceId}.");

        // Checked after the balance test, so an empty entry, which is balanced at zero, is still
        // rejected here.
        if (entry.Lines.Count == 0)
            throw new DomainException("لا يجوز ترحيل قيد بلا سطور.");

        _entries.Add(entry);
        _effective = null;
    }

    // ----- التعديل والإلغاء — مع حفظ النسخة السابقة مراجعةً -----

    /// <summary>
    /// يعدّل محتوى قيد ويحفظ نسخته السابقة مراجعةً.
    /// غير المتوازن يُرفض ولا تُسجَّل مراجعة: فكل ما في التاريخ قيد صحيح أبداً.
    /// </summary>
    internal JournalRevision Revise(JournalEntry entry, IReadOnlyList<JournalLine> lines, string description, string reason, AuditStamp by, string requestedBy)
    {
        // المراجعة تحمل محتوى القيد قبل التغيير.
        var rev = new JournalRevision(entry.Number, entry.Revision + 1, EntryRevisionKind.Edit,
            entry.Description, entry.Lines.ToList(), reason, by, requestedBy);

        // The entry is changed before its balance is checked, so a rejection here leaves the entry
        // already altered; it is put back only when the caller restores a captured snapshot.
        entry.Replace(lines, description);

        // أيّ رفض بعد هذا يستعيد لقطة كاملة، فقيد مُحدَّث بلا مراجعته لا يُحفظ.
        if (!entry.IsBalanced)
            throw new DomainException(
                $"القيد {entry.Number} بعد التعديل غير متوازن (مدين {entry.TotalDebit} / دائن {entry.TotalCredit}).");

        // The revision is added only once the new content is balanced, so the history never holds
        // a revision for a rejected edit.
        _revisions.Add(rev);
        _effective = null;
        return rev;
    }

    /// <summary>
    /// يلغي قيداً ولا يُزيله: يبقى في السجل مع مراجعة الإلغاء ولا يظهر للتقارير.
    /// </summary>
    internal JournalRevision Cancel(JournalEntry entry, string reason, AuditStamp by, string requestedBy)
    {
        var rev = new JournalRevision(entry.Number, entry.Revision + 1, EntryRevisionKind.Cancel,
            entry.Description, entry.Lines.ToList(), reason, by, requestedBy);

        // The cancelled entry stays in _entries, so numbering and index lookup in Get are
        // unchanged; it only drops out of Entries.
        entry.MarkCancelled();
        _revisions.Add(rev);
        _effective = null;
        return rev;
    }

    /// <summary>
    /// يجد القيد برقمه — بالفهرس مباشرة، وبالمسح إن لم يطابق.
    /// </summary>
    public JournalEntry Get(long number)
    {
        // الحالة العادية: الأستاذ مرقّم متسلسلاً من 1، فالرقم فهرسه مباشرة. مسح
        // الأستاذ كله لكل «احصل على قيد» يجعل الترحيل بطيئاً بحسب حجم الدفتر.
        // الفهرس مُجرَّب بالرقم، فلو اختلف سقط للمسح الخطّي — لا يعطي إلا المطابق فعلاً.
        if (number >= 1 && number <= _entries.Count && _entries[(int)number - 1].Number == number)
            return _entries[(int)number - 1];
        // Fallback for a ledger whose positions do not match numbers; this scan is linear in
        // ledger size.
        return _entries.FirstOrDefault(e => e.Number == number)
            ?? throw new DomainException($"قيد غير موجود: {number}");
    }

    /// <summary>
    /// العملات المستخدمة في القيود السارية.
    /// </summary>
    public IReadOnlyCollection<string> Currencies =>
        Entries.Select(e => e.Currency).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    // لكل حساب وعملة رصيدها: لا نجمع مالاً بعملات مختلفة لنقول «صحيح».
    public IReadOnlyDictionary<(string AccountCode, string Currency), decimal> TrialBalance()
    {
        var balances = new Dictionary<(string, string), decimal>();
        foreach (var line in Entries.SelectMany(e => e.Lines))
        {
            // The currency is upper-cased so that amounts in "usd" and "USD" share one key.
            var key = (line.AccountCode, line.Amount.Currency.ToUpperInvariant());
            balances.TryGetValue(key, out var current);
            // Signed carries the debit/credit sign, so the per-currency sum of a balanced ledger
            // comes to zero.
            balances[key] = current + line.Signed;
        }
        return balances;
    }

    /// <summary>الفرق لكل عملة. صفر بكل عملة معناه أن الدفتر نظيف.</summary>
    public IReadOnlyDictionary<string, decimal> TrialBalanceDifferences()
    {
        var diffs = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in TrialBalance())
        {
            diffs.TryGetValue(key.Currency, out var current);
            diffs[key.Currency] = current + value;
        }
        return diffs;
    }

    /// <summary>
    /// دالة ملائمة لعملة واحدة. لا تجمع العملات: دفتر فيه عملتان فأكثر يرمي
    /// استثناءً يطلب قراءة الفرق لكل عملة على حدة.
    /// </summary>
    public decimal TrialBalanceDifference()
    {
        var diffs = TrialBalanceDifferences();
        // With two or more currencies there is no single meaningful figure, so this throws rather
        // than adding amounts across currencies.
        if (diffs.Count > 1)
            throw new DomainException(
                $"الأستاذ يضم أكثر من عملة ({string.Join("، ", diffs.Keys)})؛ استخدم TrialBalanceDifferences لكل عملة.");
        // An empty ledger has no currencies and reports a difference of zero.
        return diffs.Count == 0 ? 0 : diffs.Values.First();
    }

    /// <summary>أرصدة حساب بحسب العملة — لكل عملة رقمها.</summary>
    public IReadOnlyDictionary<string, decimal> BalancesOf(string accountCode)
    {
        var balances = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in TrialBalance())
        {
            if (string.Equals(key.AccountCode, accountCode, StringComparison.OrdinalIgnoreCase))
                balances[key.Currency] = value;
        }
        return balances;
    }

    /// <summary>
    /// رصيد حساب بعملة معيّنة؛ صفر إن لم يكن له رصيد بها.
    /// </summary>
    public decimal BalanceOf(string accountCode, string currency) =>
        BalancesOf(accountCode).TryGetValue(currency, out var value) ? value : 0;

    /// <summary>رصيد حساب بعملة واحدة. لا يخلط العملات.</summary>
    public decimal BalanceOf(string accountCode)
    {
        var byCurrency = BalancesOf(accountCode);
        if (byCurrency.Count > 1)
            throw new DomainException(
                $"الحساب {accountCode} له أرصدة بأكثر من عملة ({string.Join("، ", byCurrency.Keys)})؛ حدّد العملة المطلوبة.");
        // An account with no lines in any currency has a balance of zero.
        return byCurrency.Count == 0 ? 0 : byCurrency.Values.First();
    }

    // ----- إبطال العمليات — Rollback بعد فشل منتصف -----
    object ITransactional.Capture() => new Snapshot(_entries.Count, _nextNumber,
        _entries.Select(e => (e.Number, e.ReversedByEntryNumber)).ToArray(),
        // حالة كل قيد تُلتقط: التعديل والإلغاء يغيّران القيود القائمة نفسها.
        _entries.Select(e => e.Save()).ToArray(), _revisions.Count);

    void ITransactional.Restore(object state)
    {
        var s = (Snapshot)state;
        // Entries appended after the capture are dropped; entries that existed before it are kept
        // and reset below.
        if (_entries.Count > s.Count)
            _entries.RemoveRange(s.Count, _entries.Count - s.Count);

        // Resetting the counter lets numbers given out by the failed operation be issued again.
        _nextNumber = s.NextNumber;
        // Reversal marks are reset for every entry that existed at capture, including ones
        // reversed by entries that were just removed.
        foreach (var (number, reversed) in s.Reversals)
            Get(number).RestoreReversal(reversed);

        // The saved state covers revised and cancelled content, so entries edited during the
        // failed operation return to what they were.
        for (var i = 0; i < s.States.Length; i++) _entries[i].Restore(s.States[i]);

        // Revisions added after the capture are dropped too, keeping the history in step with the
        // restored entries.
        if (_revisions.Count > s.RevisionCount)
            _revisions.RemoveRange(s.RevisionCount, _revisions.Count - s.RevisionCount);

        _effective = null;
    }

    private sealed record Snapshot(int Count, long NextNumber,
        (long Number, long? ReversedBy)[] Reversals, JournalEntry.State[] States, int RevisionCount);
}
