/*
 * Immutable records that each carry one row of an inventory report: stock valuation, idle items,
 * low stock, adjustments and transfers; only the valuation row computes anything.
 */
using System;

namespace PublishingERP.Application;

public sealed record StockValuationRow(string ItemId, decimal Own, decimal Consigned, decimal AverageCost, decimal Value)
{
    /// <summary>
    /// Computed on each read, for example Own 10 and Consigned 4 give 14; Value is stored and not
    /// derived here.
    /// </summary>
    public decimal Quantity => Own + Consigned;
}

public sealed record SlowItemRow(
    string ItemId, decimal Quantity, decimal Value, DateOnly? LastSale, DateOnly? Since, int IdleDays);

public sealed record LowStockRow(string ItemId, decimal Own, decimal Consigned, decimal SoldRecently, decimal OnOrder);

public sealed record StockAdjustmentRow(
    DateOnly Date, string Number, string TypeCode, string TypeName,
    string ItemId, string LocationId, decimal QuantityIn, decimal QuantityOut, decimal Value);

public sealed record StockTransferRow(
    DateOnly Date, string Number, string ItemId, string FromLocationId, string ToLocationId,
    decimal Quantity, decimal Value);
