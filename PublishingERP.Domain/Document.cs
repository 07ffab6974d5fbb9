using System;
using System.Collections.Generic;
using System.Linq;

namespace PublishingERP.Domain;

/// <summary>
/// سطر مستند.
/// </summary>
public sealed record DocumentLine(string ItemId, decimal Quantity, decimal UnitPrice, decimal DiscountAmount = 0m, decimal TaxRate = 0m, TaxCategory TaxCategory = TaxCategory.Standard)
{
    /// <summary>
    /// Each step rounds to the currency. For example, 3 × 3.335 = 10.005 rounds to 10.01 at two
    /// decimals (the exact result depends on Currency.Round), and Net then subtracts the discount
    /// from that rounded gross.
    /// </summary>
    public decimal Gross(Currency c) => c.Round(Quantity * UnitPrice);
    public decimal Net(Currency c) => c.Round(Gross(c) - DiscountAmount);
}

/// <summary>حساب ضريبة الأسطر: تُجمع الأسطر بحسب نسبة الضريبة، وتُقرَّب ضريبة كل مجموعة إلى العملة ثم تُجمع.</summary>
public static class TaxCalculation
{
    /// <summary>
    /// Rounding happens once per rate group, not once per line. For example, two lines with net
    /// 0.05 each at 10% give round(0.10 × 0.1) = 0.01, where per-line rounding could give 0.01 +
    /// 0.01.
    /// </summary>
    public static decimal Of(IEnumerable<DocumentLine> lines, Currency currency) =>
        lines.GroupBy(l => l.TaxRate)
            .Sum(g => currency.Round(g.Sum(l => l.Net(currency)) * g.Key));
}

/// <summary>
/// مستند معامَلة. يحمل حالته ومراجع تدقيقه وسطوره؛ يرفض تعديل السطور في حالة مقفلة.
/// </summary>
public sealed class Document
{
    private readonly List<DocumentLine> _lines = [];
    private readonly List<string> _references = [];

    internal Document(string id, DocumentType type, DateOnly date, string companyId, string branchId, Currency currency, string partnerId, AuditStamp created, DateOnly? validUntil = null, string? editionId = null, string? notes = null, string? locationId = null, decimal taxAdjustment = 0m)
    {
        // ValidUntil equal to Date is allowed. Only an earlier expiry is rejected.
        if (validUntil is { } until && until < date)
            throw new DomainException($"صلاحية المستند ({until:yyyy-MM-dd}) قبل تاريخه ({date:yyyy-MM-dd}).");
        // The adjustment must already sit at currency precision. For example, 0.005 in a
        // two-decimal currency is rejected rather than silently rounded.
        if (currency.Round(taxAdjustment) != taxAdjustment)
            throw new DomainException($"تسوية ضريبة المستند ({taxAdjustment}) بدقة العملة.");
        TaxAdjustment = taxAdjustment; Created = created; Currency = currency;
        Id = id;
        Type = type;
        Date = date;
        CompanyId = companyId;
        BranchId = branchId;
        PartnerId = partnerId;
        ValidUntil = validUntil;
        EditionId = string.IsNullOrWhiteSpace(editionId) ? null : editionId.Trim();
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        LocationId = string.IsNullOrWhiteSpace(locationId) ? null : locationId.Trim();
    }

    /// <summary>
    /// موقع المخزون الخاص بالمستند، أو <c>null</c>.
    /// </summary>
    public string? LocationId { get; }

    /// <summary>تسوية ضريبة تُضاف إلى ضريبة السطور في <see cref="Tax"/>، بدقة العملة.</summary>
    public decimal TaxAdjustment { get; }

    public string Id { get; }
    public DocumentType Type { get; }
    /// <summary>الرقم النهائي؛ يُمنح لمستند معتمد قبل ترحيله (انظر <see cref="AssignNumber"/>).</summary>
    public string? Number { get; private set; }
    public DateOnly Date { get; }
    public string CompanyId { get; }
    public string BranchId { get; }

    /// <summary>العميل/المورد/الشريك.</summary>
    public string PartnerId { get; }

    public Currency Currency { get; }

    /// <summary>انتهاء صلاحية المستند إن وُجد؛ لا يسبق تاريخه.</summary>
    public DateOnly? ValidUntil { get; }

    /// <summary>منتهي الصلاحية بمعيار التاريخ وحده: <b>اليوم الأخير صالح</b>.</summary>
    public bool IsExpiredOn(DateOnly date) => ValidUntil is { } until && date > until;

    /// <summary>الإصدار المرتبط بالمستند، أو <c>null</c>.</summary>
    public string? EditionId { get; }

    /// <summary>معرّفات المستندات التي يشير إليها هذا المستند، بلا تكرار.</summary>
    public IReadOnlyList<string> References => _references;
    public IReadOnlyList<DocumentLine> Lines => _lines;

    public string? Notes { get; }

    /// <summary>
    /// Starts at the enum default. Approve treats only Draft and Pending as approvable.
    /// </summary>
    public DocumentStatus Status { get; private set; }

    /// <summary>صافي المستند = مجموع صافي الأسطر.</summary>
    public decimal Net => _lines.Sum(l => l.Net(Currency));

    /// <summary>ضريبة المستند = ضريبة الأسطر مضافًا إليها تسوية الضريبة.</summary>
    public decimal Tax => TaxCalculation.Of(_lines, Currency) + TaxAdjustment;

    public decimal Total => Net + Tax;

    public AuditStamp Created { get; }
    public AuditStamp? Approved { get; private set; }
    public AuditStamp? Posted { get; private set; }
    public AuditStamp? Cancelled { get; private set; }
    public long? JournalEntryNumber { get; private set; }

    /// <summary>يضيف سطرًا لمستند قابل للتعديل؛ السطر بفئة غير العامة نسبة ضريبته صفر.</summary>
    public void AddLine(DocumentLine line)
    {
        EnsureEditable();
        // A non-standard line must carry TaxRate 0. Otherwise TaxCalculation would tax a line that
        // RateFor treats as zero-rated.
        if (line.TaxCategory != TaxCategory.Standard && line.TaxRate != 0m)
            throw new DomainException("سطر بنسبة صفر أو معفى أو خارج نطاق الضريبة: نسبة ضريبته صفر.");
        _lines.Add(line);
    }

    public void ReferenceTo(string otherDocumentId)
    {
        // Matching is ordinal and case-sensitive, so "A1" and "a1" are both kept.
        if (!_references.Contains(otherDocumentId, StringComparer.Ordinal)) _references.Add(otherDocumentId);
    }

    /// <summary>
    /// استعادة مستند محفوظ بسطوره ومراجعه وحالته، بلا التحقق الذي يمر به <see cref="AddLine"/>.
    /// </summary>
    internal static Document Rehydrate(string id, DocumentType type, DateOnly date,
        string companyId, string branchId, Currency currency, string partnerId, AuditStamp created,
        DocumentStatus status, string? number, long? journalEntryNumber,
        AuditStamp? approved, AuditStamp? posted, AuditStamp? cancelled,
        IEnumerable<DocumentLine> lines, IEnumerable<string>? references = null, DateOnly? validUntil = null, string? editionId = null, string? notes = null, string? locationId = null, decimal taxAdjustment = 0m)
    {
        var d = new Document(id, type, date, companyId, branchId, currency, partnerId, created, validUntil, editionId, notes, locationId, taxAdjustment);
        // Lines go straight into the list, bypassing AddLine's rate check and editability check,
        // so stored data is accepted as saved.
        d._lines.AddRange(lines);
        if (references != null)
            d._references.AddRange(references);
        // Passing the current line count makes the trim inside RestoreState a no-op here.
        d.RestoreState(status, number, journalEntryNumber, d._lines.Count, approved, posted, cancelled);
        return d;
    }

    /// <summary>
    /// بصمة حالة المستند: الحالة والرقم النهائي ورقم القيد، وعدد السطور والمراجع، وأختام التدقيق.
    /// </summary>
    internal (DocumentStatus, string?, long?, (int, int), AuditStamp?, AuditStamp?, AuditStamp?) Fingerprint =>
        (Status, Number, JournalEntryNumber, (_lines.Count, _references.Count), Approved, Posted, Cancelled);

    /// <summary>يعتمد مستندًا في المسودة أو قيد الانتظار له سطور. لا رقم هنا (انظر <see cref="AssignNumber"/>).</summary>
    internal void Approve(AuditStamp by)
    {
        // Approval of a Cancelled, Approved, Posted or Reversed document is rejected.
        if (Status is not (DocumentStatus.Draft or DocumentStatus.PendingApproval))
            throw new DomainException($"لا يمكن اعتماد مستند في الحالة {Status}.");
        if (_lines.Count == 0) throw new DomainException("لا يمكن اعتماد مستند بلا سطور.");
        Status = DocumentStatus.Approved;
        Approved = by;
    }

    /// <summary>يمنح مستندًا معتمدًا رقمه النهائي، مرة واحدة.</summary>
    internal void AssignNumber(string number)
    {
        if (Status != DocumentStatus.Approved)
            throw new DomainException($"لا يُمنح رقم نهائي إلا لمستند معتمد (الحالة الحالية: {Status}).");
        // Numbers are assigned at most once. A second call throws instead of overwriting, which
        // keeps the sequence free of reused numbers.
        if (Number != null) throw new DomainException($"المستند يحمل رقمه النهائي بالفعل: {Number}.");
        Number = number;
    }

    /// <summary>يوسم الترحيل مع رقم القيد؛ يتطلب مستندًا معتمدًا يحمل رقمه النهائي.</summary>
    internal void MarkPosted(long? journalEntryNumber, AuditStamp by)
    {
        if (Status != DocumentStatus.Approved)
            throw new DomainException($"لا يجوز ترحيل مستند غير معتمد (الحالة الحالية: {Status}).");
        // Posting requires the final number to have been assigned first.
        if (Number == null)
            throw new DomainException("لا يجوز ترحيل مستند بلا رقم نهائي؛ يُمنح الرقم أولًا داخل حدّ المعاملة.");
        Status = DocumentStatus.Posted;
        JournalEntryNumber = journalEntryNumber;
        Posted = by;
    }

    /// <summary>
    /// Changes only the status, with no check and no stamp.
    /// </summary>
    internal void MarkReversed() => Status = DocumentStatus.Reversed;

    /// <summary>استعادة الحالة والأرقام والأختام، ثم قصّ السطور الزائدة على العدد المعطى.</summary>
    internal void RestoreState(DocumentStatus status, string? number, long? journalEntryNumber, int lineCount,
        AuditStamp? approved, AuditStamp? posted, AuditStamp? cancelled)
    {
        Status = status; Approved = approved; Posted = posted; Cancelled = cancelled;
        Number = number; JournalEntryNumber = journalEntryNumber;
        // Only trims the list. Lines removed after the captured state are not brought back, so a
        // rollback undoes additions only.
        if (_lines.Count > lineCount) _lines.RemoveRange(lineCount, _lines.Count - lineCount);
    }

    internal void Cancel(AuditStamp by)
    {
        if (Status == DocumentStatus.Posted) throw new DomainException("لا يجوز إلغاء مستند مرحّل؛ استخدم القيد العكسي.");
        // A numbered document cannot be cancelled, because a cancelled numbered document would
        // leave a gap in the sequence. Draft and Pending documents without a number can be
        // cancelled.
        if (Number != null) throw new DomainException($"لا يجوز إلغاء مستند يحمل رقمًا نهائيًا ({Number})؛ إلغاؤه يترك فجوة في التسلسل.");
        Status = DocumentStatus.Cancelled;
        Cancelled = by;
    }

    private void EnsureEditable()
    {
        // Cancelled documents remain editable here, since only Approved, Posted and Reversed block
        // AddLine.
        if (Status is DocumentStatus.Approved or DocumentStatus.Posted or DocumentStatus.Reversed)
            throw new DomainException($"لا يجوز تعديل مستند في الحالة {Status}.");
    }
}
