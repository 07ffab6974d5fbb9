/*
 * Immutable distributor row; last sale and delivery dates may be null.
 */
using PublishingERP.Domain;

namespace PublishingERP.Application;

public sealed record IdleDistributorRow(
    string DistributorCode, decimal Quantity, decimal Value,
    DateOnly? LastSale, DateOnly? LastDelivery, int IdleDays);
