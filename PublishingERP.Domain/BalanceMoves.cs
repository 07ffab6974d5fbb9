using PublishingERP.Domain;

namespace PublishingERP.Domain;

/// <summary>Identifies stock by (location, item, bin).</summary>
public sealed record ItemBin(string LocationId, string ItemId, string Bin);

/// <summary>One line in the perpetual stock-movement register. A move is immutable.
/// Quantity received and quantity issued are carried in separate fields,
/// <see cref="QuantityIn"/> and <see cref="QuantityOut"/>.</summary>
/// <param name="Date">Business date of the movement.</param>
/// <param name="ItemId">The item that moved.</param>
/// <param name="LocationId">Location (stocking location) the item is at.</param>
/// <param name="QuantityIn">Quantity received in the item's unit.</param>
/// <param name="QuantityOut">Quantity issued out in the item's unit.</param>
/// <param name="Value">Monetary value of the movement in the company currency.</param>
/// <param name="SourceType">The operation that produced the movement (e.g. <c>GoodsReceipt</c>,
/// <c>Issue</c>, <c>StockAdjustment</c>, <c>StockTransfer</c>).</param>
/// <param name="SourceId">The id of the operation record the movement is for.</param>
/// <param name="Description">Free-text subject line for the movement.</param>
/// <param name="Recorded">Who recorded the entry and when.</param>
public sealed record StockMove(
    DateOnly Date,
    string ItemId,
    string LocationId,
    decimal QuantityIn,
    decimal QuantityOut,
    decimal Value,
    string SourceType,
    string SourceId,
    string Description,
    AuditStamp Recorded);
