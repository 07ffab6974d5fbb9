/*
 * Immutable record carrying one item's sound and damaged quantities, compared by value.
 */
namespace PublishingERP.Application;

public sealed record InspectionLine(string ItemId, decimal Sound, decimal Damaged);
