/*
 * Immutable records pairing an item with its bin, or with an optional carton quantity.
 */
namespace PublishingERP.Application;

public sealed record BinEntry(string ItemId, string Bin);
public sealed record CartonEntry(string ItemId, int? Quantity);
