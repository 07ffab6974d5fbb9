/*
 * Holds at most one company profile and reports it to a ChangeSet only when it differs from the
 * last accepted one. Load seeds both the current and the accepted profile, so a freshly loaded
 * profile reports nothing, while Put changes only the current one and so shows up at the next
 * collection. Capture and Restore let a transaction roll back the current profile.
 */
namespace PublishingERP.Domain;

/// <summary>
/// يحفظ بطاقة الدار الوحيدة ويتتبع تغيّرها منذ آخر قبول.
/// </summary>
public sealed class CompanyRegistry : ITransactional, IChangeTracking
{
    private CompanyProfile? _profile;

    public CompanyProfile? Profile => _profile;
    internal void Put(CompanyProfile p) => _profile = p;

    internal void Load(CompanyProfile profile)
    {
        // Load only ever fills an empty registry; reloading would overwrite unsaved edits.
        if (_profile is not null) throw new DomainException("لا تُحمَّل بطاقة الدار فوق بطاقة قائمة.");
        _profile = profile;
        _accepted = profile;
    }

    private CompanyProfile? _accepted;

    void IChangeTracking.CollectChanges(ChangeSet changes)
    {
        var now = _profile;
        // A null current profile is never reported, even when an accepted one exists.
        if (now is not null && now != _accepted)
            changes.Company.Add(now);
    }

    void IChangeTracking.AcceptChanges() => _accepted = _profile;

    object ITransactional.Capture() => new Snapshot(_profile);
    /// <summary>
    /// Only the current profile is rolled back; the accepted profile keeps its value.
    /// </summary>
    void ITransactional.Restore(object state) => _profile = ((Snapshot)state).Profile;
    private sealed record Snapshot(CompanyProfile? Profile);
}
