namespace PublishingERP.Domain;

/// <summary>
/// ترقيم المستندات. كل مستند نهائي يحمل رقمًا مسلسلًا بحسب النوع والشركة والفرع
/// والسنة، يمنحه المحرك، فلا رقم مكرر.
///
/// <para>منح الرقم منفصل عن إنشاء المستند عمدًا: المعاملة الملغاة لا تترك فجوة في
/// الأرقام، والرقم يُحسب وقت التنفيذ لا وقت الإنشاء.</para>
/// </summary>
public sealed class DocumentService : ITransactional, IChangeTracking
{
    private readonly AuditContext _audit;
    private readonly AuditLog _log;
    private readonly Dictionary<string, DocumentType> _types = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Document> _documents = new(StringComparer.OrdinalIgnoreCase);
    private readonly DocumentNumbering _numbering = new();
    /// <summary>
    /// Accepted fingerprints of the documents; CollectChanges compares them with the current ones
    /// to find edits since the last save.
    /// </summary>
    private readonly Dictionary<string, (DocumentStatus, string?, long?, (int, int), AuditStamp, AuditStamp, AuditStamp)> _accepted =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Copies of the numbering state at the last accept or load, kept as the change-tracking
    /// baseline.
    /// </summary>
    private Dictionary<NumberingKey, int> _acceptedCounters = new();
    private Dictionary<string, NumberPattern> _acceptedPatterns = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Source of internal ids DOC00001, DOC00002, …; separate from final numbers, and rolled back
    /// together with transactions.
    /// </summary>
    private int _sequence;

    public DocumentService(AuditContext audit, AuditLog log)
    {
        _audit = audit;
        _log = log;
    }

    public void DefineType(DocumentType type) => _types[type.Code] = type;

    /// <summary>أنواع المستندات المسجلة — ليتسنى بناء شاشات الإعدادات دون تسجيلات ثابتة.</summary>
    public IReadOnlyCollection<DocumentType> Types => _types.Values;

    /// <summary>
    /// نمط الترقيم المعمول به للنوع (م-ن): ما عُيِّن له، وإلا
    /// <see cref="NumberPattern.Default"/>.
    /// </summary>
    public NumberPattern PatternFor(string typeCode) => _numbering.For(typeCode);

    public DocumentType Type(string code) =>
        _types.TryGetValue(code, out var t) ? t : throw new DomainException($"نوع مستند غير معرّف: {code}");

    public Document Create(string typeCode, DateOnly date,
        string companyId, string branchId, Currency currency,
        string? partnerId = null, DateOnly? validUntil = null, string? editionId = null, string? notes = null,
        string? locationId = null, decimal taxAdjustment = 0m)
    {
        var type = Type(typeCode);
        var stamp = _audit.Stamp();
        // The id is taken before the document exists; a rolled-back transaction resets _sequence,
        // so the id can be reused.
        var id = $"DOC{++_sequence:00000}";
        var doc = new Document(id, type, date, companyId, branchId, currency, partnerId, stamp, validUntil, editionId,
            notes, locationId, taxAdjustment);
        _log.Record(stamp, "Document.Created", nameof(Document), id, type.Code);
        _documents[id] = doc;
        return doc;
    }

    /// <summary>الأرقام النهائية المستعملة في مستندات الشركة.</summary>
    private HashSet<string> Used(string companyId) => _documents.Values
        .Where(d => d.Number is not null && string.Equals(d.CompanyId, companyId, StringComparison.OrdinalIgnoreCase))
        .Select(d => d.Number!)
        .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// الرقم الذي سيُمنح للمستند الآن — للعرض في شاشات الإدخال: يحسب الرقم التالي بالنمط
    /// المعطى، محلولًا بنوعه وفرعه وتاريخه وشركته، ويتخطّى ما استُعمل.
    /// الرقم يُعتمد عند الاعتماد (<see cref="AssignNumber"/>)، فالمعاينة لا تُلزم بشيء.
    /// </summary>
    public string PeekNumber(DocumentType type, NumberPattern pattern, string companyId, string branchId, DateOnly date)
    {
        // The used set is rebuilt from all documents of the company on each call, so cost grows
        // with the number of documents.
        return _numbering.Peek(pattern, type, companyId, branchId, date, Used(companyId).Contains);
    }

    /// <summary>يعيّن نمط الترقيم للنوع (م-ن) ويسجّل التغيير.</summary>
    public void SetPattern(string typeCode, NumberPattern pattern)
    {
        var type = Type(typeCode);
        var stamp = _audit.Stamp();
        _numbering.Set(type.Code, pattern);
        _log.Record(stamp, "Numbering.PatternChanged", nameof(DocumentType), type.Code, pattern.Template);
    }

    /// <summary>ينتج دلتا الفترة غير المعمّدة، بحسب بصمتها المعتمدة (م-أ).</summary>
    void IChangeTracking.CollectChanges(ChangeSet changes)
    {
        // Ordinal ordering by id makes the changed documents appear in a stable order in the
        // change set.
        foreach (var d in _documents.Values.OrderBy(d => d.Id, StringComparer.Ordinal))
        {
            if (!_accepted.TryGetValue(d.Id, out var was) || was != d.Fingerprint)
                changes.Documents.Add(d);
        }
        // Both new keys and keys whose last value moved are reported; keys removed since the last
        // accept are not reported.
        foreach (var (key, value) in _numbering.CaptureCounters())
        {
            if (!_acceptedCounters.TryGetValue(key, out var prev) || prev != value)
                changes.Counters.Add((key, value));
        }
        foreach (var (type, pattern) in _numbering.CapturePatterns())
        {
            if (!_acceptedPatterns.TryGetValue(type, out var was) || was != pattern)
                changes.Patterns.Add((type, pattern));
        }
    }

    void IChangeTracking.AcceptChanges()
    {
        // Fingerprints are recorded for every document, so unchanged documents drop out of the
        // next collection.
        foreach (var d in _documents.Values) _accepted[d.Id] = d.Fingerprint;
        _acceptedCounters = _numbering.CaptureCounters();
        _acceptedPatterns = _numbering.CapturePatterns();
    }

    /// <summary>يحمّل مستندات من مستودع التخزين دون تعيين أرقام.</summary>
    internal void Load(
        IEnumerable<Document> documents,
        IEnumerable<(NumberingKey Key, int Last)> counters,
        IEnumerable<(string TypeCode, NumberPattern Pattern)>? patterns = null)
    {
        // Loading only into an empty service, so loaded ids and counters cannot mix with ones
        // created in memory.
        if (_documents.Count > 0)
            throw new DomainException("لا تُحمَّل المستندات فوق مستندات قائمة.");
        foreach (var d in documents)
        {
            _documents[d.Id] = d;
            _accepted[d.Id] = d.Fingerprint;
            // _sequence continues after the highest loaded DOC id, so new ids such as DOC00043
            // after DOC00042 do not collide with loaded ones.
            if (d.Id.StartsWith("DOC", StringComparison.Ordinal)
                && int.TryParse(d.Id.AsSpan(3), out var n))
                _sequence = Math.Max(_sequence, n);
        }
        _numbering.RestoreCounters(counters.ToDictionary(c => c.Key, c => c.Last));
        _numbering.RestorePatterns(
            (patterns ?? []).ToDictionary(p => p.TypeCode, p => p.Pattern, StringComparer.OrdinalIgnoreCase));
        // Right after loading, the baselines equal the restored state, so loaded data is not
        // reported again as changes.
        _acceptedCounters = _numbering.CaptureCounters();
        _acceptedPatterns = _numbering.CapturePatterns();
    }

    public void Approve(Document doc)
    {
        var stamp = _audit.Stamp();
        doc.Approve(stamp);
        _log.Record(stamp, "Document.Approved", nameof(Document), doc.Id, "");
    }

    /// <summary>
    /// يُمنح المستند المعتمد رقمه النهائي. استدعاء واحد لكل مستند، ولا يُعدَّل
    /// الرقم بعد ذلك: التصحيح يكون بمستند جديد لا بمسح هذا.
    /// </summary>
    /// <returns>الرقم المُسنَد.</returns>
    public string AssignNumber(Document doc)
    {
        // Status is checked before the number, so a draft is rejected whether or not it has a
        // number.
        if (doc.Status != DocumentStatus.Approved)
            throw new DomainException($"لا يُمنح رقم نهائي إلا لمستند معتمد (الحالة الحالية: {doc.Status}).");
        if (doc.Number is not null)
            throw new DomainException($"المستند يحمل رقمه النهائي بالفعل: {doc.Number}.");

        // كل نوع يُرقَّم بنمطه (م-ن)، محلولًا بفرعه وشركته وتاريخه؛
        // ويُتخطّى الرقم المستعمل في مستند آخر من الشركة.
        var number = _numbering.Next(doc.Type, doc.CompanyId, doc.BranchId, doc.Date, Used(doc.CompanyId).Contains);
        doc.AssignNumber(number);
        return number;
    }

    public void Post(Document doc, long? journalEntryNumber = null)
    {
        var stamp = _audit.Stamp();
        doc.MarkPosted(journalEntryNumber, stamp);
        _log.Record(stamp, "Document.Posted", nameof(Document), doc.Id, doc.Number ?? "");
    }

    public void Cancel(Document doc)
    {
        var stamp = _audit.Stamp();
        doc.Cancel(stamp);
        _log.Record(stamp, "Document.Cancelled", nameof(Document), doc.Id, "");
    }

    /// <summary>يعلّم المستند معكوسًا.</summary>
    public void Reverse(Document doc) => doc.MarkReversed();

    public Document Get(string id) => _documents.TryGetValue(id, out var d)
        ? d : throw new DomainException($"مستند غير موجود: {id}");

    /// <summary>
    /// المستند أو <see langword="null"/> إن لم يكن. <see cref="Get"/> يرمي لغياب
    /// المستند، فهذا لمن يتحقق من وجوده دون استثناء.
    /// </summary>
    public Document? Find(string id) => _documents.GetValueOrDefault(id);

    public IReadOnlyCollection<Document> All => _documents.Values;

    /// <summary>
    /// نسخة عن حالة المستندات وعدّادات الترقيم وأنماطه وسلسلة معرفاتها، لتعود معًا
    /// عند رفض المعاملة.
    /// </summary>
    object ITransactional.Capture() => new Snapshot(
        _documents.Values.Select(d => (d.Id, d.Status, d.Number, d.JournalEntryNumber, d.Lines.Count, d.Approved, d.Posted, d.Cancelled)).ToArray(),
        _sequence,
        _numbering.CaptureCounters(),
        _numbering.CapturePatterns());

    /// <summary>
    /// يعيد المستندات لحالتها والعدّادات والأنماط وسلسلة المعرّفات، ويُسقط كل مستند
    /// أنشأته المعاملة.
    /// </summary>
    void ITransactional.Restore(object state)
    {
        var (documents, sequence, counters, patterns) = (Snapshot)state;
        var kept = documents.Select(d => d.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Documents that are missing from the snapshot were created inside the transaction, so
        // they are dropped; ToList avoids changing the dictionary while iterating it.
        foreach (var id in _documents.Keys.Where(id => !kept.Contains(id)).ToList())
            _documents.Remove(id);
        foreach (var (id, status, number, entry, lines, approved, posted, cancelled) in documents)
            _documents[id].RestoreState(status, number, entry, lines, approved, posted, cancelled);
        _sequence = sequence;
        _numbering.RestoreCounters(counters);
        _numbering.RestorePatterns(patterns);
    }

    private sealed record Snapshot(
        (string Id, DocumentStatus Status, string? Number, long? Entry, int Lines,
            AuditStamp Approved, AuditStamp Posted, AuditStamp Cancelled)[] Documents,
        int Sequence,
        Dictionary<NumberingKey, int> Counters,
        Dictionary<string, NumberPattern> Patterns);
}
