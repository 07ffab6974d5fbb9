/*
 * Immutable record of one item's inspected quantities, split into sound and damaged.
 */
namespace PublishingERP.Application;

public sealed record InspectedLine(string ItemId, decimal Sound, decimal Damaged);
