/*
 * Shared domain vocabulary: classification enums for accounts, documents, journal entries,
 * parties, stock and tax; the audit action names; and the three contracts that UnitOfWork combines
 * into its transaction boundary. ITransactional provides snapshot and rollback, IChangeTracking
 * reports pending changes, and IDurableStore receives them as one ChangeSet.
 */
using System;

namespace PublishingERP.Domain;

public enum AccountType
{
    Asset,
    Liability,
    Equity,
    Revenue,
    Expense
}

public enum AccountUseKind
{
    JournalLines,
    Children,
    Roles,
    Budget,
    PointOfSale
}

public static class AuditActions
{
    /// <summary>
    /// Action names passed to AuditLog.Record; UnitOfWork writes OperationRejected itself when a
    /// Run fails.
    /// </summary>
    public const string DocumentCreated = "Document.Created";
    public const string DocumentApproved = "Document.Approved";
    public const string DocumentPosted = "Document.Posted";
    public const string DocumentCancelled = "Document.Cancelled";
    public const string NumberPatternChanged = "Numbering.PatternChanged";
    public const string VatRateChanged = "Company.VatRateChanged";
    public const string JournalPosted = "Journal.Posted";
    public const string JournalReversed = "Journal.Reversed";
    public const string JournalEdited = "Journal.Edited";
    public const string JournalCancelled = "Journal.Cancelled";
    public const string OperationRejected = "Operation.Rejected";
    public const string CardCreated = "Card.Created";
    public const string CardUpdated = "Card.Updated";
    public const string CardDeleted = "Card.Deleted";
}

public enum AuthorContractKind
{
    Percentage,
    LumpSum
}

public enum DocumentStatus
{
    Draft,
    PendingApproval,
    Approved,
    Posted,
    Cancelled,
    Reversed
}

public enum EntryRequestKind
{
    Edit,
    Cancel
}

public enum EntryRequestStatus
{
    Pending,
    Approved,
    Rejected
}

public enum EntryRevisionKind
{
    Edit,
    Cancel
}

public enum EntryStatus
{
    Active,
    Cancelled
}

/// <summary>
/// UnitOfWork calls AcceptChanges only after a successful commit, or straight away when it has no
/// store, so anything still collected at the next Run counts as a change made outside Run.
/// </summary>
public interface IChangeTracking
{
    void CollectChanges(ChangeSet changes);
    void AcceptChanges();
}

/// <summary>
/// Commit is called once per top-level Run, and only when the collected set is non-empty; if it
/// throws, the whole operation is rolled back.
/// </summary>
public interface IDurableStore
{
    void Commit(ChangeSet changes);
}

/// <summary>
/// UnitOfWork passes the object from Capture back, unchanged, to Restore on the same participant
/// when the work fails.
/// </summary>
public interface ITransactional
{
    object Capture();
    void Restore(object state);
}

public enum LocationKind
{
    Own,
    Consignment
}

/// <summary>
/// Each role is its own bit, so roles combine, for example Customer | Author = 1 + 8 = 9. All is
/// 31, the sum of the five roles.
/// </summary>
[Flags]
public enum PartyRoles
{
    None = 0,
    Customer = 1,
    Supplier = 2,
    Distributor = 4,
    Author = 8,
    Printer = 16,
    All = 31
}

public enum PosReceiptKind
{
    Sale,
    Return
}

public enum PrePublicationCostPolicy
{
    Capitalize,
    ExpenseImmediately
}

public enum Side
{
    Debit,
    Credit
}

public enum StockItemKind
{
    Book,
    RawMaterial,
    EducationalAid,
    Other
}

public enum TaxCategory
{
    Standard,
    ZeroRated,
    Exempt,
    OutOfScope
}
