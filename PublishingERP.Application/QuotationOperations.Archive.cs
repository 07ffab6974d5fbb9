namespace PublishingERP.Application;

using PublishingERP.Domain;

/// The quotations archive: every approved quotation, with how far it has been converted.
public sealed partial class QuotationOperations
{
    public Document Get(string quotationId) => QuotationRules.Get(_documents, quotationId);

    /// <summary>
    /// Get throws for an unknown or unapproved quotation before any conversion is computed.
    /// </summary>
    public IReadOnlyList<QuotedItem> Convertible(string quotationId) =>
        QuotationRules.Convertible(_documents, Get(quotationId), _currency);

    /// Every approved quotation: the number it went out under, what it was worth, whether it
    /// is fully, partly or not yet converted into an invoice.
    public IReadOnlyList<QuotationRow> Quotations() =>
        _documents.All.Where(d => d.Type.Code == QuotationType && d.Status is DocumentStatus.Approved or DocumentStatus.Posted)
            .OrderByDescending(d => d.Number, StringComparer.Ordinal)
            .Select(d =>
            {
                // Recomputed per quotation, scanning every document for its invoices each time.
                var items = QuotationRules.Convertible(_documents, d, _currency);
                // An unnumbered quotation lists with an empty number rather than null.
                return new QuotationRow(d.Id, d.Number ?? "", d.Date, d.PartnerId, d.ValidUntil,
                    d.Net, d.Tax, d.Total,
                    items.Sum(i => i.Quoted), items.Sum(i => i.Converted));
            })
            .ToList();
}
