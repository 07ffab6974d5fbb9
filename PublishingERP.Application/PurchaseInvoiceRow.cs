using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>A stored ledger row of an imported purchase invoice or return.</summary>
public sealed record PurchaseInvoiceRow(
    string DocumentId,
    string Number,
    DateOnly Date,
    string SupplierCode,
    PurchasePayment Payment,
    decimal Net,
    decimal Tax,
    decimal Total,
    long EntryNumber,
    bool IsReturn);
