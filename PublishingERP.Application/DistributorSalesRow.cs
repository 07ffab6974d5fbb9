/*
 * Immutable per-distributor row of statement count, quantity, net, tax and commission.
 */
using PublishingERP.Domain;

namespace PublishingERP.Application;

public sealed record DistributorSalesRow(
    string DistributorCode, int Statements, decimal Quantity,
    decimal Net, decimal Tax, decimal Commission, DateOnly LastDate);
