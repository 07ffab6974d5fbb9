namespace PublishingERP.Presentation;

/// <summary>One row of the purchase register.</summary>
public sealed record PurchaseRegisterRow(
    string DocumentId,
    string Number,
    string Date,
    string Kind,
    string Payment,
    string Supplier,
    string Net,
    string Tax,
    string Total,
    long Entry);
