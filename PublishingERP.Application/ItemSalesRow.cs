/*
 * Carries one item's sales totals; Quantity sums direct and consignment sales.
 */
namespace PublishingERP.Application;

public sealed record ItemSalesRow(string ItemId, decimal DirectQuantity, decimal ConsignmentQuantity, decimal NetRevenue)
{
    public decimal Quantity => DirectQuantity + ConsignmentQuantity;
}
