using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>One line on a quotation - an item, quantity, unit price, discount and tax category.</summary>
public sealed record QuotationLine(
    string ItemId,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount = 0m,
    TaxCategory Tax = TaxCategory.Exempt);

/// <summary>
/// A quotation / proposal to a customer before commitment.
/// </summary>
public sealed record Quotation(
    DateOnly Date,
    string CustomerCode,
    DateOnly? ValidUntil,
    IReadOnlyList<QuotationLine> Lines);
