using System;
using System.Collections.Generic;
using System.Linq;

namespace PublishingERP.Domain;

/// <summary>غلاف الإصدار: مرجع الملف (<see cref="Url"/>) وهاشه وحجمه، ومن رفعه ومتى.</summary>
/// <remarks>السجل يحفظ المرجع لا البايت.</remarks>
public sealed record ItemCover(string ItemId, string Url, string Sha256, int Bytes, string UploadedBy, DateTime UploadedAtUtc);

/// <summary>
/// سجل أغلفة الإصدارات: <see cref="Of"/> غلاف اختياري، <see cref="Put"/> يضيف أو يستبدل، و<see cref="Load"/> يقبل الحالة
/// المحمّلة كما هي فلا تُعدّ تغييرًا.
/// </summary>
public sealed class CoverRegistry : ITransactional, IChangeTracking
{
    /// <summary>
    /// Item ids compare case-insensitively, so "ab" and "AB" share one cover slot, and a later Put
    /// replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, ItemCover> _covers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Snapshot taken at the last accept. A cover counts as changed when its id is absent here or
    /// its record differs by value.
    /// </summary>
    private Dictionary<string, ItemCover> _accepted = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyCollection<ItemCover> All => _covers.Values;

    public ItemCover? Of(string itemId) => _covers.GetValueOrDefault(itemId);

    /// <summary>يضيف غلاف الصنف أو يستبدل غلافه الحالي.</summary>
    public void Put(ItemCover cover) => _covers[cover.ItemId] = cover;

    /// <summary>مسار التحميل: يقبل الحالة بعينها ثم يعتمدها فلا تظهر تغييرًا.</summary>
    internal void Load(IEnumerable<ItemCover> covers)
    {
        foreach (var cover in covers)
            _covers[cover.ItemId] = cover;
        ((IChangeTracking)this).AcceptChanges();
    }

    void IChangeTracking.CollectChanges(ChangeSet changes) =>
        changes.Covers.AddRange(_covers.Values.Where(c => !_accepted.TryGetValue(c.ItemId, out var old) || old != c));
    void IChangeTracking.AcceptChanges() => _accepted = new Dictionary<string, ItemCover>(_covers, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The copy is shallow. That is enough because ItemCover is an immutable record.
    /// </summary>
    object ITransactional.Capture() => new Dictionary<string, ItemCover>(_covers, StringComparer.OrdinalIgnoreCase);

    void ITransactional.Restore(object state)
    {
        // Clears before refilling so that covers added after Capture do not survive the rollback.
        // The accepted snapshot is left as it was.
        _covers.Clear();
        foreach (var (id, cover) in (Dictionary<string, ItemCover>)state)
            _covers[id] = cover;
    }
}
