/*
 * Keeps requests to edit or cancel a posted journal entry, for the manager to decide, without
 * touching the journal itself. Add stores a request as pending, but only if it has a reason and
 * its entry has no other pending request. Decide replaces a pending request with an approved or
 * rejected copy, and only once. Ids run from 1 with no gaps, and Load enforces this. Capture and
 * Restore snapshot the list for transactions, while CollectChanges reports requests that differ
 * from the accepted snapshot kept by Load and AcceptChanges.
 */
namespace PublishingERP.Domain;

/// <summary>طلب تعديل أو إلغاء لقيد مُرحَّل، يرفعه صاحب الصلاحية بسبب مكتوب ويقرره المدير.</summary>
public sealed record EntryRequest( long Id, long EntryNumber, EntryRequestKind Kind, string? Description,
    IReadOnlyList<JournalLine>? Lines, string Reason, AuditStamp Requested,
    EntryRequestStatus Status = EntryRequestStatus.Pending, AuditStamp? Decided = null,
    string? RejectReason = null)
{
    public bool IsPending => Status == EntryRequestStatus.Pending;
}

/// <summary>سجل طلبات القيود: يحفظها ويقرّرها دون أن يمسّ الدفتر.</summary>
public sealed class EntryRequestBook : ITransactional, IChangeTracking
{
    private readonly List<EntryRequest> _requests = [];
    /// <summary>
    /// Requests as of the last Load or AcceptChanges, keyed by id; CollectChanges compares the
    /// current requests against this map using record equality.
    /// </summary>
    private Dictionary<long, EntryRequest> _accepted = new();

    public IReadOnlyList<EntryRequest> All => _requests;
    /// <summary>
    /// Builds a new filtered list on every read.
    /// </summary>
    public IReadOnlyList<EntryRequest> Pending => _requests.Where(r => r.IsPending).ToList();

    /// <summary>الطلب المعلَّق على قيد ما إن وُجد؛ وبه يُمنع طلب ثانٍ على القيد نفسه.</summary>
    public EntryRequest? PendingFor(long entryNumber) => _requests.FirstOrDefault(r => r.IsPending && r.EntryNumber == entryNumber);
    public EntryRequest Get(long id) => _requests.FirstOrDefault(r => r.Id == id) ?? throw new DomainException($"طلب غير موجود: {id}");

    /// <summary>يخزّن الطلب معلّقًا دون أن يمسّ قيده. السبب إلزامي، ولا طلب ثانٍ على قيد له طلب معلّق.</summary>
    public EntryRequest Add(long entryNumber, EntryRequestKind kind, string? description, IReadOnlyList<JournalLine>? lines,
        string reason, AuditContext audit)
    {
        var at = audit.Stamp();
        if (string.IsNullOrWhiteSpace(reason)) throw new DomainException("سبب الطلب إلزامي.");
        if (PendingFor(entryNumber) is { } open)
            throw new DomainException($"على القيد {entryNumber} طلب بانتظار المدير منذ {open.Requested.AtUtc:yyyy/MM/dd}؛ لا طلب ثانٍ قبل قراره.");
        // Requests are never removed, so count plus one gives a dense id: with two stored requests
        // the next gets id 3, which is the sequence Load expects. The lines are copied into a new
        // list, so later changes to the caller's list do not reach the stored request.
        var request = new EntryRequest(_requests.Count + 1, entryNumber, kind, description, lines?.ToList(), reason.Trim(), at);
        _requests.Add(request);
        return request;
    }

    /// <summary>القرار يؤخذ مرة واحدة فحسب، ولا بد من سبب للرفض لأنه يصل إلى صاحب الطلب.</summary>
    public EntryRequest Decide(long id, bool approve, string? rejectReason, AuditContext audit)
    {
        var at = audit.Stamp();
        // This check runs before the lookup, so a rejection without a reason fails even for an
        // unknown id.
        if (!approve && string.IsNullOrWhiteSpace(rejectReason)) throw new DomainException("سبب الرفض إلزامي؛ يصل إلى صاحب الطلب.");
        var index = _requests.FindIndex(r => r.Id == id);
        if (index < 0) throw new DomainException($"طلب غير موجود: {id}");
        var current = _requests[index];
        if (!current.IsPending) throw new DomainException($"الطلب {id} قُرِّر من قبل؛ لا يُقرَّر مرة أخرى.");
        // The record is immutable, so the decided copy replaces the original at the same index.
        var decided = current with
        {
            Status = approve ? EntryRequestStatus.Approved : EntryRequestStatus.Rejected,
            Decided = at,
            RejectReason = approve ? null : rejectReason!.Trim()
        };
        _requests[index] = decided;
        return decided;
    }

    internal void Load(IEnumerable<EntryRequest> requests)
    {
        if (_requests.Count > 0) throw new DomainException("لا تُحمَّل الطلبات فوق طلبات قائمة.");
        // The ids are sorted and then required to be exactly 1..n. For example, ids 1, 2, 4 fail
        // at position 3.
        _requests.AddRange(requests.OrderBy(r => r.Id));
        for (var i = 0; i < _requests.Count; i++)
            if (_requests[i].Id != i + 1) throw new DomainException($"طلبات القيود المحمَّلة فيها فجوة عند الطلب {i + 1}.");
        // Loaded requests count as already saved, so they are not reported as changes.
        _accepted = _requests.ToDictionary(r => r.Id);
    }

    // ── المعاملات ──

    void IChangeTracking.CollectChanges(ChangeSet changes) =>
        changes.EntryRequests.AddRange(_requests.Where(r => !_accepted.TryGetValue(r.Id, out var a) || a != r));
    void IChangeTracking.AcceptChanges() => _accepted = _requests.ToDictionary(r => r.Id);

    /// <summary>
    /// A shallow copy of the list is enough because the stored records are immutable. Restore
    /// leaves _accepted unchanged.
    /// </summary>
    object ITransactional.Capture() => _requests.ToList();
    void ITransactional.Restore(object state)
    {
        _requests.Clear();
        _requests.AddRange((List<EntryRequest>)state);
    }
}
