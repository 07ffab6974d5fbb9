using System;
using System.Collections.Generic;
using System.Linq;

namespace PublishingERP.Domain;

/// <summary>
/// طرف في العلاقة المحاسبية — مؤلف أو مطبعة أو ممول أو موظف.
/// كل طرف يجب أن يقابله حساب فرعي، لأن الحساب هو الذي يحمل الرصيد.
/// </summary>
public sealed record Party(
    string Code,
    string Name,
    PartyRoles Roles,
    string? TaxNumber = null,
    string? Phone = null,
    string? Email = null,
    string? Address = null,
    bool IsActive = true,
    string? EnglishName = null);

/// <summary>سجل الأطراف.</summary>
public sealed class PartyRegistry : ITransactional, IChangeTracking
{
    private readonly Dictionary<string, Party> _parties = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyCollection<Party> All => _parties.Values;

    /// <summary>طرف بالرمز، أو null لو لم يكن موجوداً (لا استثناء).</summary>
    public Party? Find(string code) => _parties.GetValueOrDefault(code);

    /// <summary>
    /// Unlike Find, this throws for an unknown code; lookups ignore case.
    /// </summary>
    public Party Get(string code) =>
        _parties.TryGetValue(code, out var p) ? p : throw new DomainException("طرف غير معرّف: " + code);

    /// <summary>
    /// Put either adds a party or replaces one with the same code regardless of case; the new
    /// record counts as changed at the next collection.
    /// </summary>
    internal void Put(Party p) => _parties[p.Code] = p;

    /// <summary>تحميل الأطراف المحفوظة — المحمَّل هو المعتمَد.</summary>
    internal void Load(IEnumerable<Party> parties)
    {
        if (_parties.Count > 0)
            throw new DomainException("لا تُحمَّل الأطراف فوق أطراف قائمة.");

        foreach (var p in parties) _parties[p.Code] = p;
        // A copy of the loaded set becomes the saved baseline, so a freshly loaded registry
        // reports no changes.
        _accepted = new(_parties, StringComparer.OrdinalIgnoreCase);
    }

    // الأطراف كما حُفظت آخر مرة — الجديد والمصحَّح وحده يُجمع للحفظ.
    private Dictionary<string, Party> _accepted = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Record value equality means a party re-put with identical fields does not count as a change.
    /// Sorting by code gives a stable save order.
    /// </summary>
    void IChangeTracking.CollectChanges(ChangeSet changes) =>
        changes.Parties.AddRange(_parties.Values.Where(p =>
                        !_accepted.TryGetValue(p.Code, out var a) || a != p).OrderBy(p => p.Code, StringComparer.Ordinal));

    void IChangeTracking.AcceptChanges() =>
        _accepted = new(_parties, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A shallow copy is enough for rollback because Party records are replaced, never mutated.
    /// </summary>
    object ITransactional.Capture() => new Dictionary<string, Party>(_parties, StringComparer.OrdinalIgnoreCase);

    void ITransactional.Restore(object state)
    {
        _parties.Clear();
        foreach (var kv in (Dictionary<string, Party>)state) _parties[kv.Key] = kv.Value;
    }
}
