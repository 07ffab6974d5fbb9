/*
 * Wraps each operation in a snapshot, guarded execution and a single commit over all participants,
 * with the audit log always among them. Nested Run calls join the enclosing boundary through a
 * depth counter. When the work fails, every snapshot is restored before the rejection is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PublishingERP.Domain;

/// <summary>
/// حدّ المعاملة الذي تمرّ عبره كل عملية في النظام. تُلتقط حالة المشاركين قبل العمل، فإما ثبت الجميع معًا أو عاد الجميع إلى ما كان قبلها.
/// العملية المرفوضة تُسجَّل في سجل العمليات بعد التراجع، ويُحفظ هذا السجل في المخزن الدائم ما دام المخزن قد أُعطي.
/// ومع المخزن يُرفض بدء أي عملية إذا بقيت تغييرات وقعت خارج Run ولم تُحفظ.
/// </summary>
public sealed class UnitOfWork
{
    /// <summary>
    /// The log is restored along with everything else, so entries from failed work disappear while
    /// the rejection entry written afterwards survives.
    /// </summary>
    private readonly IReadOnlyList<ITransactional> _participants;
    /// <summary>
    /// When there is a store, the constructor check makes this the same set as all participants.
    /// </summary>
    private readonly IReadOnlyList<IChangeTracking> _tracking;
    private readonly AuditContext _audit;
    private readonly AuditLog _log;
    private readonly IDurableStore? _store;
    /// <summary>
    /// A value above zero means a Run is active on this instance.
    /// </summary>
    private int _depth;

    public UnitOfWork(AuditContext audit, AuditLog log, params ITransactional[] participants)
        : this(audit, log, (IDurableStore?)null, participants)
    {
    }

    public UnitOfWork(AuditContext audit, AuditLog log, IDurableStore? store, params ITransactional[] participants)
    {
        if (participants.Length == 0)
            throw new DomainException("حدّ المعاملة بلا مشاركين لا يحمي شيئًا.");

        _audit = audit;
        _log = log;
        _store = store;
        // The log is added only when it is missing, so it is never captured or restored twice.
        _participants = participants.Contains(log) ? participants : participants.Append(log).ToArray();
        _tracking = _participants.OfType<IChangeTracking>().ToArray();

        // A participant that cannot report its changes could be rolled back but its work would
        // never reach the store, so it is refused at construction.
        if (_store is not null)
        {
            var untracked = _participants
                .Where(p => p is not IChangeTracking)
                .Select(p => p.GetType().Name)
                .ToList();
            if (untracked.Count > 0)
                throw new DomainException("مشاركون لا يتتبعون تغييراتهم ولا يُحفظ عملهم: " + string.Join("، ", untracked) + ".");
        }
    }

    public bool IsDurable => _store is not null;

    public void Run(string operation, Action work) =>
        Run<object?>(operation, () =>
        {
            work();
            return null;
        });

    /// <summary>
    /// This check is only allowed inside Run, so a Guard rejection throws into the enclosing catch
    /// and rolls back the operation. A null Guard skips the check.
    /// </summary>
    public void AuthorizeLocation(string operation, string locationId)
    {
        if (_depth == 0)
            throw new DomainException("إذن المخزن يُسأل داخل حدّ المعاملة.");
        _audit.Guard?.AuthorizeLocation(operation, locationId);
    }

    public T Run<T>(string operation, Func<T> work)
    {
        // Nested calls take no snapshot and do no commit. Their exceptions reach the outer Run,
        // which restores everything.
        if (_depth > 0)
            return work();

        if (_store is not null)
            EnsureNothingPendingOutside(operation);

        // Snapshots are taken before authorization, so a rejected authorization is rolled back and
        // logged like any other failure.
        var snapshots = new object[_participants.Count];
        for (var i = 0; i < _participants.Count; i++)
            snapshots[i] = _participants[i].Capture();

        _depth++;
        try
        {
            _audit.Guard?.Authorize(operation);
            var result = work();

            if (_store is not null)
            {
                var changes = new ChangeSet();
                foreach (var participant in _tracking)
                    participant.CollectChanges(changes);
                if (!changes.IsEmpty)
                    _store.Commit(changes);
            }

            // If Commit throws, this loop is never reached, and the catch restores the
            // participants with their changes still unaccepted.
            foreach (var participant in _tracking)
                participant.AcceptChanges();

            return result;
        }
        catch (Exception ex)
        {
            for (var i = 0; i < _participants.Count; i++)
                _participants[i].Restore(snapshots[i]);

            // The entry is written after the restore so that the rollback cannot erase it.
            _log.Record(_audit.StampForRejection(), AuditActions.OperationRejected, "Operation", operation, ex.Message);
            PersistRejection();
            throw;
        }
        finally
        {
            // This runs even on failure, so the next call is treated as top-level again.
            _depth--;
        }
    }

    private void EnsureNothingPendingOutside(string operation)
    {
        var pending = new ChangeSet();
        foreach (var participant in _tracking)
        {
            // The log is skipped here. A rejection entry that failed to persist stays pending and
            // goes out with the next commit instead of blocking every later operation.
            if (!ReferenceEquals(participant, _log))
                participant.CollectChanges(pending);
        }

        if (!pending.IsEmpty)
            throw new DomainException($"تغييرات وقعت خارج حدّ المعاملة ولم تُحفظ ({pending.Describe()}) قبل العملية {operation}؛ كل تعديل يمرّ عبر Run.");
    }

    private void PersistRejection()
    {
        if (_store is null)
        {
            _log.AcceptChanges();
            return;
        }

        // A storage failure here is swallowed so that the original exception is the one rethrown.
        // In that case the entry stays pending in the log.
        try
        {
            var changes = new ChangeSet();
            _log.CollectChanges(changes);
            _store.Commit(changes);
            _log.AcceptChanges();
        }
        catch
        {
        }
    }
}
