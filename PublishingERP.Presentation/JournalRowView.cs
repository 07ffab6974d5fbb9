namespace PublishingERP.Presentation;

using PublishingERP.Application;
using PublishingERP.Domain;

/// <summary>One row of the journal list.</summary>
public sealed record JournalRowView(long Number, string Date, string Document,
    string Description, string Total, string PostedBy, string Status);
