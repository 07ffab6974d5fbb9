namespace PublishingERP.Application;

/// <summary>
/// One line of a purchase order.
/// </summary>
public sealed record PurchaseOrderLine(string ItemId, decimal Quantity, decimal ExpectedUnitCost);
