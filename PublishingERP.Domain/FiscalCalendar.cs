/*
 * Keeps one fiscal period per year and month and decides whether a date may be posted to: the
 * date's period must exist and be open. Periods enter either in bulk through Load, which marks
 * them as already saved, or one at a time through Open. CollectChanges reports only new periods
 * and periods whose closed flag differs from the last saved one, and AcceptChanges makes the
 * current flags the new saved baseline. Capture and Restore roll the closed flags back and drop
 * periods added after the snapshot.
 */
namespace PublishingERP.Domain;

/// <summary>
/// التقويم المالي. الفترة المفتوحة المؤهّلة للترحيل.
/// تقفل الفترة بأمر إداري صريح؛ الترحيل في فترة مقفلة يُرفض.
/// </summary>
public sealed class FiscalCalendar : ITransactional, IChangeTracking
{
    private readonly Dictionary<(int Year, int Month), FiscalPeriod> _periods = new();
    /// <summary>
    /// Closed flag of each period as last saved; a key absent here marks a period not yet saved.
    /// </summary>
    private readonly Dictionary<(int Year, int Month), bool> _accepted = new();

    public IReadOnlyCollection<FiscalPeriod> Periods => _periods.Values;

    void IChangeTracking.CollectChanges(ChangeSet changes) =>
        changes.Periods.AddRange(_periods
            .Where(kv => !_accepted.TryGetValue(kv.Key, out bool accepted) || accepted != kv.Value.IsClosed)
            .OrderBy(kv => kv.Key)
            .Select(kv => kv.Value));

    void IChangeTracking.AcceptChanges()
    {
        foreach (var kv in _periods)
            _accepted[kv.Key] = kv.Value.IsClosed;
    }

    object ITransactional.Capture() =>
        _periods.ToDictionary(kv => kv.Key, kv => kv.Value.IsClosed);

    void ITransactional.Restore(object state)
    {
        var snap = (Dictionary<(int Year, int Month), bool>)state;
        // Periods opened after the capture are removed; the ToList copy lets the dictionary be
        // changed while looping.
        foreach (var key in _periods.Keys.Where(k => !snap.ContainsKey(k)).ToList())
            _periods.Remove(key);
        // Every captured key must still be present, or the indexer throws; the saved baseline in
        // _accepted is left untouched.
        foreach (var ((year, month), closed) in snap)
        {
            if (closed) _periods[(year, month)].Close();
            else _periods[(year, month)].Reopen();
        }
    }

    internal void Load(IEnumerable<(int Year, int Month, bool Closed)> periods)
    {
        // Only an empty calendar may be loaded, so stored periods never merge with periods opened
        // in memory.
        if (_periods.Count > 0)
            throw new DomainException("لا يُحمَّل التقويم المالي فوق فترات قائمة.");
        foreach (var (year, month, closed) in periods)
        {
            var period = new FiscalPeriod(year, month);
            if (closed) period.Close();
            _periods[(year, month)] = period;
            // Recording the loaded flag as accepted keeps these periods out of CollectChanges
            // until they change.
            _accepted[(year, month)] = closed;
        }
    }

    public FiscalPeriod Open(int year, int month)
    {
        // An existing key is refused even when that period is closed, so Open never reopens a
        // period.
        if (_periods.TryGetValue((year, month), out var existing))
            throw new DomainException(
                $"الفترة المالية {existing} معرّفة سلفًا؛ لا تُفتح مرة أخرى. إعادة فتح المقفلة تتم بـ Reopen صراحةً.");
        var period = new FiscalPeriod(year, month);
        _periods[(year, month)] = period;
        return period;
    }

    /// <summary>الفترة التي يقع التاريخ فيها، أو استثناء إن لم تُفتح.</summary>
    public FiscalPeriod For(DateOnly date) =>
        _periods.TryGetValue((date.Year, date.Month), out var period)
            ? period
            : throw new DomainException($"لا توجد فترة مالية مفتوحة للتاريخ {date:yyyy-MM-dd}.");

    /// <summary>
    /// Throws when the month has no period (through For) or its period is closed; only the year and
    /// month of the date count.
    /// </summary>
    public void EnsurePostable(DateOnly date)
    {
        var period = For(date);
        if (period.IsClosed)
            throw new DomainException($"الفترة المالية {period} مقفلة؛ لا يجوز الترحيل فيها.");
    }
}
