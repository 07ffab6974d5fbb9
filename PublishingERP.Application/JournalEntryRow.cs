namespace PublishingERP.Application;

/// <summary>Journal entry header as the accounting screens present it.</summary>
public sealed record JournalEntryRow(
    long Number,
    DateOnly Date,
    string DocumentNumber,
    string Description,
    string Currency,
    decimal Total,
    string PostedBy,
    DateTime PostedAtUtc,
    long? ReversalOf,
    long? ReversedBy,
    bool IsCancelled = false,
    int Revision = 0);
