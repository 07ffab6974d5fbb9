namespace PublishingERP.Presentation;

/// <summary>One pending edit or cancel request as shown in the queue.</summary>
public sealed record EntryRequestRow(
    long Id,
    long Entry,
    string Date,
    string Description,
    string Amount,
    string Kind,
    string RequestedBy,
    string RequestedAt,
    string Reason);
