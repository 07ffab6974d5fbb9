/*
 * Handles receipt, payment, manual journal and opening vouchers. Each one is posted as its own
 * numbered document together with a balanced ledger entry, inside a named unit-of-work run. A cash
 * voucher becomes two lines built around a resolved treasury account. Journal and opening vouchers
 * go through Build, which checks every row and the overall balance before Post writes the document
 * and the entry. Later corrections first pass through OriginOf and VoucherEntry, so only voucher
 * entries can be changed. A correction is applied either directly, when no request is pending, or
 * later through an approved entry request.
 */
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// سند القبض وسند الصرف وقيد اليومية والقيد الافتتاحي — الحركات اليدوية غير المشتقة من مستند تجاري.
/// السند <b>هو نفسه مستنده</b>: له رقم تسلسلي، ويُلغى بعكس القيد لا بحذفه،
/// ويجوز أن يمر تعديله أو إلغاؤه بطلب ينتظر الموافقة.
/// </summary>
public sealed class VoucherOperations
{
    readonly DocumentService _documents;
    readonly PostingEngine _posting;
    readonly Ledger _ledger;
    readonly ChartOfAccounts _chart;
    readonly AccountMapping _mapping;
    readonly PartyRegistry _parties;
    readonly UnitOfWork _transaction;
    /// <summary>
    /// Base currency. Every Money value and every document and posting made here uses it.
    /// </summary>
    readonly Currency _currency;
    /// <summary>
    /// Stamped, together with the branch, on every document that Post creates.
    /// </summary>
    readonly string _companyId;
    readonly string _branchId;
    readonly EntryRequestBook _requests;
    readonly AuditContext _audit;

    public VoucherOperations(DocumentService documents, PostingEngine posting, Ledger ledger, ChartOfAccounts chart,
        AccountMapping mapping, PartyRegistry parties, UnitOfWork transaction,
        Currency baseCurrency, string companyId, string branchId, EntryRequestBook requests, AuditContext audit)
    {
        _requests = requests;
        _audit = audit;
        _documents = documents;
        _posting = posting;
        _ledger = ledger;
        _chart = chart;
        _mapping = mapping;
        _parties = parties;
        _transaction = transaction;
        _currency = baseCurrency;
        _companyId = companyId;
        _branchId = branchId;
    }

    /// <summary>حسابات النقدية التي يجوز أن يتحرك بها السند. تُشتق من دليل الحسابات وربط الأدوار لا من قائمة بأرقامها.</summary>
    public IReadOnlyList<Account> TreasuryAccounts() => AccountSets.Treasury(_chart, _mapping, _posting);

    /// <summary>حسابات الذمم الشخصية (العملاء والموردين والموزعين) لاختيارها في الأسطر.</summary>
    public IReadOnlyList<Account> PartyAccounts()
    {
        // Keeps only chart accounts whose codes the posting engine lists as party accounts, sorted
        // by ordinal code.
        var party = _posting.PartyAccounts;
        return _chart.All
            .Where(a => party.Contains(a.Code)).OrderBy(a => a.Code, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// الحساب الافتراضي للطرف بحسب أدواره وجهة السند (قبض أو صرف).
    /// </summary>
    public string? DefaultPartyAccount(Party party, bool receipt)
    {
        var roles = party.Roles;
        // For receipts, customers and distributors map to AR.Trade. Any other party maps to
        // AP.Trade, falling back to AR.Trade when AP.Trade is unmapped.
        if (receipt)
            return roles.HasFlag(PartyRoles.Customer) || roles.HasFlag(PartyRoles.Distributor)
                ? MappedAccount("AR.Trade")
                : MappedAccount("AP.Trade") ?? MappedAccount("AR.Trade");
        // Order decides the result. A party that is both Author and Supplier gets
        // Liability.Royalty on a payment. The result is null when the chosen role has no mapping.
        if (roles.HasFlag(PartyRoles.Author)) return MappedAccount("Liability.Royalty");
        if (roles.HasFlag(PartyRoles.Printer) || roles.HasFlag(PartyRoles.Supplier)) return MappedAccount("AP.Trade");
        if (roles.HasFlag(PartyRoles.Distributor)) return MappedAccount("AP.Distributor");
        return MappedAccount("AR.Trade");
    }

    /// <summary>سند قبض: مدين الخزينة، دائن الطرف.</summary>
    public (Document Document, JournalEntry Entry) Receipt(CashVoucher v) =>
        _transaction.Run(nameof(Receipt), () => Cash(v, receipt: true));

    /// <summary>سند صرف: مدين الطرف، دائن الخزينة.</summary>
    public (Document Document, JournalEntry Entry) Payment(CashVoucher v) =>
        _transaction.Run(nameof(Payment), () => Cash(v, receipt: false));

    (Document, JournalEntry) Cash(CashVoucher v, bool receipt)
    {
        // A null input becomes empty, so it fails the treasury lookup or the required
        // counter-account check.
        var treasury = (v.TreasuryAccount ?? "").Trim();
        var counter = (v.CounterAccount ?? "").Trim();
        // Treasury codes match case-insensitively, and the chart's code is what is written on
        // the line.
        treasury = TreasuryAccounts().FirstOrDefault(a => string.Equals(a.Code, treasury, StringComparison.OrdinalIgnoreCase))?.Code
            ?? throw new DomainException($"الحساب «{treasury}» ليس حساب نقدية؛ السند يتحرك بالخزينة والبنك وأوراق القبض والدفع وحدها.");
        // Runs after treasury resolution, so a bad treasury account is reported before a missing
        // counter account.
        if (counter.Length == 0) throw new DomainException("الحساب المقابل مطلوب.");
        // Compares the chart's resolved treasury code with the trimmed counter code, ignoring
        // case.
        if (string.Equals(treasury, counter, StringComparison.OrdinalIgnoreCase))
            throw new DomainException("حساب النقدية والحساب المقابل حساب واحد.");
        // Zero is rejected as well as negative amounts.
        if (v.Amount <= 0m) throw new DomainException("مبلغ السند موجب.");

        var partyCode = Clean(v.PartyCode);
        var word = receipt ? "سند قبض" : "سند صرف";
        // An explicit description wins. Otherwise, if the party code is found in the registry, the
        // text is the voucher word plus the party's name. Otherwise it is the word alone.
        var description = Clean(v.Description)
            ?? (partyCode is not null && _parties.Find(partyCode) is { } party ? $"{word} — {party.Name}" : word);
        var m = new Money(v.Amount, _currency.Code);

        // Both lines carry the same Money value, so the entry balances by construction and skips
        // Build's balance check.
        var lines = receipt
            ? new[]
            {
                new JournalLine(treasury, Side.Debit, m, description),
                new JournalLine(counter, Side.Credit, m, description, partyCode),
            }
            : new[]
            {
                new JournalLine(counter, Side.Debit, m, description, partyCode),
                new JournalLine(treasury, Side.Credit, m, description),
            };
        // الطرف يُسجَّل على سطر الحساب المقابل وحده.
        return Post(receipt ? "RCV" : "PAY",
            receipt ? "Voucher.Receipt" : "Voucher.Payment", v.Date, partyCode, v.Amount, description, lines);
    }

    /// <summary>قيد يومية يدوي: مستند وقيد متوازن في إجراء واحد.</summary>
    public (Document Document, JournalEntry Entry) Journal(JournalVoucher jv) =>
        _transaction.Run(nameof(Journal), () =>
        {
            // The total returned is the debit sum, which becomes the document's single line
            // amount.
            var (description, lines, total) = Build(jv);
            return Post("JV", "Voucher.Journal", jv.Date, null, total, description, lines);
        });

    /// <summary>
    /// القيد الافتتاحي — لا يُرحَّل إلا إن لم يكن للشركة قيد افتتاحي نافذ.
    /// </summary>
    public (Document Document, JournalEntry Entry) Opening(JournalVoucher jv) =>
        _transaction.Run(nameof(Opening), () =>
        {
            // Looks for any posted OPN document that IsReversed does not count as reversed. Any
            // such document blocks a new opening.
            var existing = Openings().FirstOrDefault(d => !IsReversed(d));
            if (existing is not null)
                throw new DomainException($"للشركة قيد افتتاحي بالفعل ({existing.Number})؛ اعكسه قبل ترحيل غيره.");
            var (description, lines, total) = Build(jv);
            return Post("OPN", "Voucher.Opening", jv.Date, null, total, description, lines);
        });

    /// <summary>القيود الافتتاحية المرحَّلة، مرتبة برقمها.</summary>
    public IReadOnlyList<Document> Openings() => _documents.All
        .Where(d => d.Type.Code == "OPN" && d.Status == DocumentStatus.Posted)
        .OrderBy(d => d.Number, StringComparer.Ordinal).ToList();

    /// <summary>القيد الافتتاحي النافذ، إن وُجد.</summary>
    public Document? ActiveOpening() => Openings().FirstOrDefault(d => !IsReversed(d));

    /// <summary>
    /// Counts a document as reversed if its own status says so, or if its ledger entry is reversed
    /// or cancelled. Without an entry number, only the status is consulted.
    /// </summary>
    bool IsReversed(Document d) => d.Status == DocumentStatus.Reversed
        || (d.JournalEntryNumber is { } n && (_ledger.Get(n).IsReversed || _ledger.Get(n).IsCancelled));

    /// <summary>
    /// مصدر القيد: سند يُصحَّح من الدفتر، أو مستند تجاري، أو قيد نظام.
    /// </summary>
    public EntryOrigin OriginOf(long entryNumber)
    {
        // Only entries whose source is a document found in DocumentService can be Voucher or
        // Document. Everything else is System.
        var entry = _ledger.Get(entryNumber);
        if (entry.SourceType == "Document" && _documents.Find(entry.SourceId) is { } d)
        {
            // An entry of a voucher type counts as Voucher only if it is not itself a reversal and
            // has not been reversed. Otherwise it is classed as Document, and VoucherEntry rejects
            // it.
            var voucher = VoucherKinds.Contains(d.Type.Code) && entry.ReversalOfEntryNumber is null && !entry.IsReversed;
            return new EntryOrigin(voucher ? EntryOriginKind.Voucher : EntryOriginKind.Document, d.Id, d.Type.Code, d.Number);
        }
        return new EntryOrigin(EntryOriginKind.System, null, null, entry.DocumentNumber);
    }

    (JournalEntry, Document) VoucherEntry(long entryNumber)
    {
        // Shared gate for every correction path. It rejects document-origin and system entries and
        // returns the entry with its voucher document.
        var entry = _ledger.Get(entryNumber);
        var origin = OriginOf(entryNumber);
        if (origin.Kind == EntryOriginKind.Document)
            throw new DomainException($"القيد {entry.Number} من المستند {origin.DocumentNumber}؛ يُصحَّح من مستنده لا من الدفتر.");
        if (origin.Kind == EntryOriginKind.System)
            throw new DomainException($"القيد {entry.Number} قيد نظام (إقفال أو عكس)؛ لا يُعدَّل ولا يُلغى من الدفتر.");
        // DocumentId is set from the found document whenever the kind is Voucher, so the
        // null-forgiving access holds here.
        return (entry, _documents.Get(origin.DocumentId!));
    }

    // لا تعديل ولا إلغاء مباشر لقيد عليه طلب معلّق.
    void NoPendingRequest(long entryNumber)
    {
        // Direct edit and cancel both stop here while the request book holds a pending request for
        // the entry.
        if (_requests.PendingFor(entryNumber) is { } r)
            throw new DomainException($"على القيد {entryNumber} طلب بانتظار المدير ({r.Id})؛ يُقرَّر أولًا.");
    }

    /// <summary>
    /// تعديل قيد سند أو يومية مباشرة بعد التحقق من أسطره.
    /// </summary>
    public JournalEntry EditEntry(long entryNumber, JournalVoucher jv, string reason) =>
        _transaction.Run(nameof(EditEntry), () =>
        {
            // Origin is checked first, then pending requests, then the new lines. A row error
            // therefore only surfaces for a correctable entry.
            var (entry, _) = VoucherEntry(entryNumber);
            NoPendingRequest(entry.Number);
            var (description, lines, _) = Build(jv);
            // The revision is posted in the base currency, with the given reason and no requester.
            _posting.Revise(entry.Number, _currency, description, lines, reason);
            return entry;
        });

    /// <summary>إلغاء قيد سند أو يومية، ويُعكس مستنده.</summary>
    public JournalEntry CancelEntry(long entryNumber, string reason) =>
        _transaction.Run(nameof(CancelEntry), () =>
        {
            var (entry, doc) = VoucherEntry(entryNumber);
            NoPendingRequest(entry.Number);
            // requestedBy is null because this path has no request behind it.
            Cancel(entry, doc, reason, requestedBy: null);
            return entry;
        });

    /// <summary>
    /// Cancels the ledger entry first, then reverses its document. Both happen within the caller's
    /// run.
    /// </summary>
    void Cancel(JournalEntry entry, Document doc, string reason, string? requestedBy)
    {
        _posting.Cancel(entry.Number, reason, requestedBy);
        _documents.Reverse(doc);
    }

    /// <summary>طلب تعديل قيد سند أو يومية، ينتظر الموافقة.</summary>
    public long RequestEditEntry(long entryNumber, JournalVoucher jv, string reason) =>
        _transaction.Run(nameof(RequestEditEntry), () =>
        {
            var (entry, _) = VoucherEntry(entryNumber);
            // Only an already cancelled entry is refused here. The lines are validated now, so the
            // request stores lines that already passed Build.
            Correctable(entry);
            var (description, lines, _) = Build(jv);
            return _requests.Add(entry.Number, EntryRequestKind.Edit, description, lines, reason, _audit).Id;
        });

    public long RequestCancelEntry(long entryNumber, string reason) =>
        _transaction.Run(nameof(RequestCancelEntry), () =>
        {
            var (entry, _) = VoucherEntry(entryNumber);
            Correctable(entry);
            // A cancel request stores no description or lines.
            return _requests.Add(entry.Number, EntryRequestKind.Cancel, null, null, reason, _audit).Id;
        });

    static void Correctable(JournalEntry entry)
    {
        // The requests book is never reached for a cancelled entry.
        if (entry.IsCancelled) throw new DomainException($"القيد {entry.Number} ملغى؛ لا طلب عليه.");
    }

    /// <summary>الموافقة على طلب: تنفّذ التعديل أو الإلغاء باسم صاحب الطلب.</summary>
    public long ApproveEntryRequest(long requestId) =>
        _transaction.Run(nameof(ApproveEntryRequest), () =>
        {
            // The entry is reclassified at approval time, so one reversed since the request was
            // filed is rejected by VoucherEntry.
            var request = _requests.Get(requestId);
            if (!request.IsPending) throw new DomainException($"الطلب {request.Id} قُرِّر من قبل.");
            var (entry, doc) = VoucherEntry(request.EntryNumber);
            if (request.Kind == EntryRequestKind.Edit)
                _posting.Revise(entry.Number, _currency, request.Description, request.Lines!, request.Reason, requestedBy: request.Requested.UserId);
            else
                Cancel(entry, doc, request.Reason, requestedBy: request.Requested.UserId);
            // Decide runs only after Revise or Cancel returns. If either throws, the request is
            // not marked approved.
            return _requests.Decide(request.Id, approve: true, rejectReason: null, _audit).Id;
        });

    /// <summary>
    /// Rejection records the reason without loading or checking the entry.
    /// </summary>
    public long RejectEntryRequest(long requestId, string reason) =>
        _transaction.Run(nameof(RejectEntryRequest), () => _requests.Decide(requestId, approve: false, reason, _audit).Id);

    (string Description, List<JournalLine> Lines, decimal Total) Build(JournalVoucher jv)
    {
        // Errors from every row are collected, so one exception reports them all, joined by
        // newlines.
        var errors = new List<string>();
        var description = Clean(jv.Description);
        if (description is null) errors.Add("بيان القيد مطلوب.");

        var lines = new List<JournalLine>();
        for (var i = 0; i < jv.Lines.Count; i++)
        {
            var row = jv.Lines[i];
            // Messages number rows from 1.
            var n = i + 1;
            var code = (row.AccountCode ?? "").Trim();
            var party = Clean(row.PartyCode);
            var valid = true;
            // The account checks form a chain, and only the first failure per row is reported:
            // missing code, unknown code, party account without a party, or a party given on a
            // non-party account. The amount checks below run independently.
            if (code.Length == 0) { errors.Add($"السطر {n}: الحساب مطلوب."); valid = false; }
            else if (_chart.Find(code) is null) { errors.Add($"السطر {n}: الحساب {code} غير معرّف في دليل الحسابات."); valid = false; }
            else if (_posting.IsPartyAccount(code) && party is null) { errors.Add($"السطر {n}: الحساب {code} ({_chart.Get(code).Name}) حساب ذمم؛ اختر الطرف على السطر."); valid = false; }
            // الطرف لا يلحق إلا بحساب الذمم.
            else if (!_posting.IsPartyAccount(code) && party is not null) { errors.Add($"السطر {n}: الحساب {code} ليس حساب ذمم؛ الطرف يُسجَّل على حسابات الذمم وحدها."); valid = false; }
            // Exactly one of debit or credit must be positive. Debit 0 and credit 0 gives the
            // "required" message. Debit 50 and credit 20 gives the "not both" message.
            if (row.Debit < 0m || row.Credit < 0m) { errors.Add($"السطر {n}: المبلغ لا يكون سالبًا؛ الجهة تحدّدها خانة المدين أو الدائن."); valid = false; }
            else if ((row.Debit > 0m) == (row.Credit > 0m))
            {
                errors.Add(row.Debit > 0m ? $"السطر {n}: مبلغ في المدين أو في الدائن، لا فيهما معًا." : $"السطر {n}: المبلغ مطلوب في المدين أو في الدائن، لا فيهما ولا في غيرهما.");
                valid = false;
            }
            // Only fully valid rows become lines. Debit+Credit equals the single non-zero side.
            // The line text falls back from the row description to the voucher description, then
            // to an empty string.
            if (valid)
                lines.Add(new JournalLine(code, row.Debit > 0m ? Side.Debit : Side.Credit,
                    new Money(row.Debit + row.Credit, _currency.Code), Clean(row.Description) ?? description ?? "", party));
        }
        if (errors.Count > 0) throw new DomainException(string.Join("\n", errors));

        // Reached only when no row failed, so every row is summed. Debits of 100 and 50 against
        // one credit of 150 balance, and the total is 150.
        var debit = lines.Where(l => l.Side == Side.Debit).Sum(l => l.Amount.Amount);
        var credit = lines.Where(l => l.Side == Side.Credit).Sum(l => l.Amount.Amount);
        if (debit != credit) throw new DomainException($"القيد غير متوازن: المدين {debit:#,##0.###} والدائن {credit:#,##0.###}.");
        // description cannot be null here, because a missing one added an error above.
        return (description!, lines, debit);
    }

    /// <summary>
    /// مستند + قيد في إجراء واحد: لا مستند يُسجَّل إلا وله قيد إزاءه.
    /// </summary>
    (Document Document, JournalEntry Entry) Post(string type, string eventType, DateOnly date,
        string? party, decimal total, string description, IReadOnlyList<JournalLine> lines)
    {
        // The steps run in order: create the document with the party as partner, add one line of
        // quantity 1 at the total, approve, then number it. The number must exist before
        // PostLines, which records it on the entry. The document is then marked posted with the
        // entry number.
        var doc = _documents.Create(type, date, _companyId, _branchId, _currency, partnerId: party);
        doc.AddLine(new DocumentLine(type, 1m, total));
        _documents.Approve(doc);
        _documents.AssignNumber(doc);
        var entry = _posting.PostLines(date, _currency, "Document", doc.Id, doc.Number, description, lines, eventType);
        _documents.Post(doc, entry.Number);
        return (doc, entry);
    }

    /// <summary>النص الفارغ أو المكوّن من مسافات وحدها يُعامل كغياب؛ وإلا يُقصّ.</summary>
    static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Document type codes that OriginOf treats as correctable vouchers.
    /// </summary>
    static readonly string[] VoucherKinds = { "JV", "OPN", "RCV", "PAY" };

    /// <summary>
    /// Returns null for an unmapped role instead of resolving it, which is why DefaultPartyAccount
    /// can return null.
    /// </summary>
    string? MappedAccount(string role) => _mapping.IsMapped(role) ? _mapping.Resolve(role) : null;
}
