using System.Collections.ObjectModel;

namespace PublishingERP.Domain;

/// <summary>حدث في سجل التدقيق، بتسلسل متزايد.</summary>
    public sealed record AuditEvent(
        long Sequence,
        AuditStamp Stamp,
        string Action,
        string TargetType,
        string TargetId,
        string Detail);

    /// <summary>
    /// سجل التدقيق: إضافة فقط. <see cref="Record"/> داخلي، والسطح يرى
    /// الأحداث للقراءة وحدها.
    /// </summary>
    public sealed class AuditLog : ITransactional, IChangeTracking
    {
        private readonly List<AuditEvent> _events = [];
        private readonly ReadOnlyCollection<AuditEvent> _view;
        /// <summary>
        /// Last issued sequence; the first event gets 1.
        /// </summary>
        private long _sequence;
        /// <summary>
        /// Count of events already accepted; everything after it is the unsaved tail.
        /// </summary>
        private int _accepted;

        public AuditLog() => _view = _events.AsReadOnly();

        /// <summary>عرض السجل للقراءة وحدها.</summary>
        public IReadOnlyList<AuditEvent> Events => _view;

        internal AuditEvent Record(
            AuditStamp stamp, string action, string targetType, string targetId, string detail = "")
        {
            // Pre-increment numbers events 1, 2, 3 with no gap after a fresh start or Load.
            var e = new AuditEvent(++_sequence, stamp, action, targetType, targetId, detail);
            _events.Add(e);
            return e;
        }

        void IChangeTracking.CollectChanges(ChangeSet changes) => CollectChanges(changes);
        void IChangeTracking.AcceptChanges() => AcceptChanges();

        /// <summary>يُقرّ كل الأحداث الحالية.</summary>
        internal void AcceptChanges() => _accepted = _events.Count;

        /// <summary>الأحداث المضافة منذ القبول: للسجل امتداد وحيد فكل جديد ذيله</summary>
        internal void CollectChanges(ChangeSet changes) => changes.Events.AddRange(_events.Skip(_accepted));

        /// <summary>تحميل السجل المخزَّن: بترتيب التسلسل، ولا فجوة فيه.</summary>
        internal void Load(IEnumerable<AuditEvent> events)
        {
            if (_events.Count > 0) throw new DomainException("لا يُحمَّل سجل التدقيق فوق أحداث قائمة.");
            // Sorted by sequence, so input order does not matter, but the result must read exactly
            // 1..n.
            _events.AddRange(events.OrderBy(e => e.Sequence));
            for (var i = 0; i < _events.Count; i++)
                if (_events[i].Sequence != i + 1)
                    throw new DomainException($"سجل التدقيق المحمَّل فيه فجوة عند التسلسل {i + 1}.");
            // The next recorded event continues at n + 1.
            _sequence = _events.Count;
            _accepted = _events.Count; // ما حُمِّل أُقرَّ لا ذيلَ جديدٍ له
        }

        object ITransactional.Capture() => new Snapshot(_events.Count, _sequence);

        void ITransactional.Restore(object state)
        {
            var s = (Snapshot)state;
            // Restore only trims events added after the capture; the log is append-only, so
            // earlier entries are never rebuilt.
            if (_events.Count > s.Count)
                _events.RemoveRange(s.Count, _events.Count - s.Count);
            // Resetting the sequence lets the next event reuse the rolled-back numbers.
            _sequence = s.Sequence;
        }

        private sealed record Snapshot(int Count, long Sequence);
    }
