using PublishingERP.Domain;

namespace PublishingERP.Application;

// One pending return row: a completed, sent invoice and the copies still awaiting return.
public sealed record PendingReturnRow(Document Source, string? LocationId, IReadOnlyList<(string ItemId, decimal Outstanding)> Lines)
{
    /// <summary>
    /// Sums outstanding copies across lines, so an invoice with no lines shows 0 copies awaiting
    /// return.
    /// </summary>
    public decimal Copies => Lines.Sum(l => l.Outstanding);
}
