/*
 * Represents a posted journal entry in one currency, whose lines are either debits or credits.
 * Construction checks that there is at least one line and that all lines share the first line's
 * currency. Edits and cancellations go through internal methods that raise Revision.
 * JournalRevision records the values that stood before each edit or cancellation. Save and Restore
 * move the changeable parts as a State value, while Rehydrate and RestoreReversal set loaded
 * values without running the counters or the single-reversal guard.
 */
namespace PublishingERP.Domain;

public sealed record JournalLine(
    string AccountCode, Side Side, Money Amount, string? Description = null, string? PartyCode = null)
{
    /// <summary>
    /// Debits count as positive and credits as negative, so a credit line of 250 gives -250, and a
    /// balanced entry's Signed values add up to 0.
    /// </summary>
    public decimal Signed => Side == Side.Debit ? Amount.Amount : -Amount.Amount;
}

/// <summary>
/// قيد يومية مرحّل. غير قابل للتغيير بعد الترحيل؛
/// التصحيح يكون بقيد عكسي لا بتعديل هذا القيد.
/// </summary>
public sealed class JournalEntry
{
    private List<JournalLine> _lines;

    internal JournalEntry(
        long number, DateOnly date, string? sourceType, string? sourceId,
        string? documentNumber, string description, IReadOnlyList<JournalLine> lines, AuditStamp posted)
    {
        Posted = posted;

        if (lines.Count == 0)
            throw new DomainException("لا يجوز إنشاء قيد بلا سطور.");
        // Currency codes are compared without regard to case, so "usd" and "USD" pass together,
        // and the entry stores the code in upper case.
        var currency = lines[0].Amount.Currency;
        foreach (var l in lines)
            if (!string.Equals(l.Amount.Currency, currency, StringComparison.OrdinalIgnoreCase))
                throw new DomainException($"لا يجوز قيد يجمع عملتين في سطوره: {currency} و{l.Amount.Currency}.");
        Currency = currency.ToUpperInvariant();

        Number = number;
        Date = date;
        SourceType = sourceType;
        SourceId = sourceId;
        DocumentNumber = documentNumber;
        Description = description;
        // The caller's list is copied, so later changes to it do not reach the entry.
        _lines = [.. lines];
    }

    public long Number { get; }
    public DateOnly Date { get; }
    public AuditStamp Posted { get; }
    public string Currency { get; }
    public string? SourceType { get; }
    public string? SourceId { get; }
    public string? DocumentNumber { get; }

    public string Description { get; private set; }
    public IReadOnlyList<JournalLine> Lines => _lines;
    public EntryStatus Status { get; private set; }
    public bool IsCancelled => Status == EntryStatus.Cancelled;

    /// <summary>
    /// رقم المراجعة — كلُّ تصحيحٍ (تحرير/إلغاء) يرفعه 1، ابتداءً من 0.
    /// </summary>
    public int Revision { get; private set; }

    /// <summary>
    /// The State shares the current list instead of copying it; this holds up because _lines is
    /// only ever replaced with a new list and is never changed in place.
    /// </summary>
    internal State Save() => new(_lines, Description, Status, Revision);

    internal void Restore(State state)
    {
        _lines = state.Lines;
        Description = state.Description;
        Status = state.Status;
        Revision = state.Revision;
    }

    /// <summary>
    /// Sets stored values directly, without raising Revision the way Replace and MarkCancelled do.
    /// </summary>
    internal void Rehydrate(EntryStatus status, int revision)
    {
        Status = status;
        Revision = revision;
    }

    internal void Replace(IReadOnlyList<JournalLine> lines, string description)
    {
        _lines = [.. lines];
        Description = description;
        // Each correction adds 1: an entry edited once and then cancelled goes from revision 0 to
        // 1 to 2.
        Revision++;
    }

    internal void MarkCancelled()
    {
        Status = EntryStatus.Cancelled;
        Revision++;
    }

    public long? ReversedByEntryNumber { get; private set; }
    public long? ReversalOfEntryNumber { get; internal set; }
    public bool IsReversed => ReversedByEntryNumber is not null;

    /// <summary>
    /// Setting the value directly skips the MarkReversed guard, so a stored reversal link can be
    /// loaded back, null included.
    /// </summary>
    internal void RestoreReversal(long? reversedByEntryNumber) =>
        ReversedByEntryNumber = reversedByEntryNumber;

    /// <remarks>
    /// حارس «عكسٌ واحدٌ فقط»: القيد المعكوس لا يُعكس مرة أخرى.
    /// </remarks>
    internal void MarkReversed(long byEntryNumber)
    {
        if (IsReversed)
            throw new DomainException($"القيد {Number} معكوس بالفعل بالقيد {ReversedByEntryNumber}.");
        ReversedByEntryNumber = byEntryNumber;
    }

    public decimal TotalDebit => _lines.Where(l => l.Side == Side.Debit).Sum(l => l.Amount.Amount);
    public decimal TotalCredit => _lines.Where(l => l.Side == Side.Credit).Sum(l => l.Amount.Amount);
    /// <summary>
    /// Debits of 100 and 50 against one credit of 150 give 150 = 150, so the entry is balanced.
    /// </summary>
    public bool IsBalanced => TotalDebit == TotalCredit;

    /// <summary>حالة القيد قيمةً — للقيود المحفوظة.</summary>
    internal sealed record State(List<JournalLine> Lines, string Description, EntryStatus Status, int Revision);
}

/// <summary>
/// سجلّ تصحيحٍ لقيدٍ مرحَّل: صفٌّ واحدٌ لكل تعديلٍ/إلغاء يحمل قيمَ ما قبله.
/// </summary>
public sealed record JournalRevision(
    long EntryNumber,
    int Revision,
    EntryRevisionKind Kind,
    string PreviousDescription,
    IReadOnlyList<JournalLine> PreviousLines,
    string? Reason,
    AuditStamp By,
    string? RequestedBy);
