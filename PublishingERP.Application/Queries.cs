/*
 * Immutable report rows for partner and monthly sales, sales returns, discounts and supplier
 * purchases; three of them compute a Net value on each read from their stored amounts.
 */
namespace PublishingERP.Application;

public sealed record PartnerSalesRow(string PartnerId,
      int Invoices,
      decimal Quantity,
      decimal Sales,
      decimal Returns)
{
    public decimal Net => Sales - Returns;
}

public sealed record MonthSalesRow(int Year,
      int Month,
      int Invoices,
      decimal Quantity,
      decimal Direct,
      decimal Distributors,
      decimal Returns)
{
    /// <summary>
    /// Returns reduce the combined direct and distributor sales, so 100 + 50 - 30 gives 120.
    /// </summary>
    public decimal Net => Direct + Distributors - Returns;
}

public sealed record SalesReturnRow(DateOnly Date,
      string Number,
      string PartnerId,
      string InvoiceNumber,
      decimal Quantity,
      decimal Net,
      decimal Tax,
      decimal Total);

public sealed record DiscountRow(string PartnerId,
      string ItemId,
      decimal Quantity,
      decimal Gross,
      decimal Discount);

public sealed record SupplierPurchasesRow(string SupplierCode,
      decimal Purchases,
      decimal Returns,
      decimal Printing,
      decimal Services,
      decimal Expenses)
{
    /// <summary>
    /// Only Returns is subtracted; printing, services and expenses add to purchases.
    /// </summary>
    public decimal Net => Purchases - Returns + Printing + Services + Expenses;
}
