using PublishingERP.Domain;

namespace PublishingERP.Application;

// One pending order row for the receiving screen: the source order and its lines with how many copies remain to receive.
public sealed record PendingReceiptRow(Document Order, IReadOnlyList<(string ItemId, decimal Needed)> Lines)
{
    /// <summary>
    /// Sums the remaining copies over all lines; an order with no lines totals 0, and the sum is
    /// recomputed on every read.
    /// </summary>
    public decimal Copies => Lines.Sum(l => l.Needed);
}
