using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// A single purchased line: the item, the quantity received and the unit cost
/// paid for it, with its own <see cref="TaxCategory"/> so differently taxed
/// goods can be received in one delivery.
/// </summary>
/// <param name="ItemId">The item being received into stock.</param>
/// <param name="Quantity">How many units were delivered.</param>
/// <param name="UnitCost">What each unit cost.</param>
/// <param name="Discount">A monetary commercial discount on the goods.</param>
/// <param name="Tax">
/// How this line is taxed. It defaults to <see cref="TaxCategory.Exempt"/>.
/// </param>
public sealed record PurchaseLine(
    string ItemId,
    decimal Quantity,
    decimal UnitCost,
    decimal Discount = 0m,
    TaxCategory Tax = TaxCategory.Exempt);

/// <summary>
/// A supplier invoice to be registered: the goods, the warehouse they land in,
/// how the supplier was paid, and the document's own reference and due date.
/// </summary>
/// <param name="Date">The document date.</param>
/// <param name="Payment">How the supplier was paid.</param>
/// <param name="SupplierCode">The supplier the invoice is from.</param>
/// <param name="WarehouseId">The warehouse the goods are received into.</param>
/// <param name="Lines">The purchased lines, each with its own price, discount and tax.</param>
/// <param name="Reference">The supplier's own document number.</param>
/// <param name="OrderId">The purchase order this delivery fulfils.</param>
/// <param name="TreasuryAccount">The till the invoice is paid from, or null.</param>
/// <param name="DueDate">When the supplier must be paid, or null.</param>
/// <param name="CountId">An open count linked to the purchase, or null.</param>
public sealed record PurchaseInvoice(
    DateOnly Date,
    PurchasePayment Payment,
    string SupplierCode,
    string WarehouseId,
    IReadOnlyList<PurchaseLine> Lines,
    string? Reference = null,
    string? OrderId = null,
    string? TreasuryAccount = null,
    DateOnly? DueDate = null,
    string? CountId = null);

/// <summary>
/// A single line of a supplier return: which item to send back, and how many
/// units of it.
/// </summary>
/// <param name="ItemId">The item being returned.</param>
/// <param name="Quantity">How many units of it go back.</param>
public sealed record PurchaseReturnLine(string ItemId, decimal Quantity);

/// <summary>
/// A return of purchased stock to its supplier, identified by the invoice it
/// reverses. The caller lists only the lines being returned.
/// </summary>
/// <param name="Date">The document date.</param>
/// <param name="InvoiceDocumentId">The original purchase invoice, by its document number.</param>
/// <param name="Lines">The lines being returned.</param>
/// <param name="Reason">Why the goods are going back.</param>
public sealed record PurchaseReturn(
    DateOnly Date,
    string InvoiceDocumentId,
    IReadOnlyList<PurchaseReturnLine> Lines,
    string? Reason = null);

/// <summary>
/// What is still able to be returned from one purchase invoice: an item it
/// bought and how much of that may still be returned.
/// </summary>
/// <param name="ItemId">The item.</param>
/// <param name="Bought">The quantity the invoice received.</param>
/// <param name="Returned">The quantity already returned against it.</param>
/// <param name="UnitCost">The unit cost paid.</param>
public sealed record ReturnablePurchase(string ItemId, decimal Bought, decimal Returned, decimal UnitCost)
{
    /// <summary>What may still be returned.</summary>
    public decimal Remaining => Bought - Returned;
}
