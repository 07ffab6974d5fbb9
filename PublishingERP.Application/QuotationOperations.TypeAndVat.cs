/*
 * Holds the document type code that quotations are created and listed under, and exposes the
 * policy's default VAT rate.
 */
namespace PublishingERP.Application;

public sealed partial class QuotationOperations
{
    public const string QuotationType = "QUO";

    public decimal VatRate => _policy.DefaultVatRate;
}
