/*
 * Builds read-only trade reports from the posted documents in DocumentService.All. Each report
 * filters documents by status and date through Within, picks them by type code (IsSale for the
 * sale codes), and folds them into row records with LINQ grouping, summing and ordering. Every
 * call enumerates All afresh, so results reflect the snapshot at call time. The only shared state
 * is the fixed SummaryTypes list.
 */
using PublishingERP.Domain;

namespace PublishingERP.Application;

// Trade reports over the posted sales and purchase documents.
//
// Read-only over the live DocumentService document snapshot: these reports
// never change a document.
//
// An invoice-level reading: per source document and its lines. A printer
// invoice takes its edition and quantity from the goods receipt it refers to.
public static class TradeReports
{
    /// <summary>
    /// Keeps only Posted documents. Both bounds are inclusive, and a null bound leaves that side
    /// open, so a document dated exactly on `to` is counted and passing two nulls takes every
    /// posted document.
    /// </summary>
    internal static bool Within(Document d, DateOnly? from, DateOnly? to)
        => d.Status == DocumentStatus.Posted
            && (from is null || d.Date >= from)
            && (to is null || d.Date <= to);

    /// <summary>
    /// Only these three type codes count as sales; SRET does not. Reports that include returns
    /// therefore add SRET to their filter explicitly, and inside such groups `!IsSale` selects
    /// exactly the returns.
    /// </summary>
    internal static bool IsSale(Document d)
    {
        // The match is exact and case-sensitive, so a code that differs only in letter case falls
        // to the default branch and is not a sale.
        switch (d.Type.Code)
        {
            case "SINV":
            case "CSAL":
            case "POSI":
                return true;
            default:
                return false;
        }
    }

    // Sales and returns by customer
    public static IReadOnlyList<PartnerSalesRow> ByPartner(DocumentService documents,
        DateOnly? from = null, DateOnly? to = null)
        => documents.All.Where(d => Within(d, from, to) && (IsSale(d) || d.Type.Code == "SRET"))
            .GroupBy(d => d.PartnerId ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(g => new PartnerSalesRow(
                g.Key,
                g.Count(IsSale),
                g.Where(IsSale).SelectMany(d => d.Lines).Sum(l => l.Quantity),
                g.Where(IsSale).Sum(d => d.Net),
                g.Where(d => !IsSale(d)).Sum(d => d.Net)))
            .OrderByDescending(r => r.Net).ThenBy(r => r.PartnerId, StringComparer.Ordinal)
            .ToList();

    // Sales and returns per month
    public static IReadOnlyList<MonthSalesRow> ByMonth(DocumentService documents,
        DateOnly? from = null, DateOnly? to = null)
        => documents.All.Where(d => Within(d, from, to) && (IsSale(d) || d.Type.Code == "SRET"))
            .GroupBy(d => (d.Date.Year, d.Date.Month))
            .OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Month)
            .Select(g => new MonthSalesRow(
                g.Key.Year, g.Key.Month,
                g.Count(IsSale),
                g.Where(IsSale).SelectMany(d => d.Lines).Sum(l => l.Quantity),
                g.Where(d => d.Type.Code is "SINV" or "POSI").Sum(d => d.Net),
                g.Where(d => d.Type.Code == "CSAL").Sum(d => d.Net),
                g.Where(d => d.Type.Code == "SRET").Sum(d => d.Net)))
            .ToList();

    // Sales returns with the first referenced document found
    public static IReadOnlyList<SalesReturnRow> Returns(DocumentService documents,
        DateOnly? from = null, DateOnly? to = null)
        => documents.All.Where(d => Within(d, from, to) && d.Type.Code == "SRET")
            .OrderBy(d => d.Date).ThenBy(d => d.Number, StringComparer.Ordinal)
            .Select(d => new SalesReturnRow(
                d.Date, d.Number ?? "", d.PartnerId,
                d.References.Select(documents.Find).FirstOrDefault(x => x is not null)?.Number,
                d.Lines.Sum(l => l.Quantity),
                d.Net, d.Tax, d.Total))
            .ToList();

    /// <summary>
    /// Adds the Net of sale documents only. Returns are not subtracted, so this total can be larger
    /// than sales net of returns over the same range.
    /// </summary>
    public static decimal GrossSales(DocumentService documents,
        DateOnly? from = null, DateOnly? to = null)
        => documents.All.Where(d => Within(d, from, to) && IsSale(d)).Sum(d => d.Net);

    // Discounts by customer and item
    public static IReadOnlyList<DiscountRow> Discounts(DocumentService documents,
        DateOnly? from = null, DateOnly? to = null)
        => documents.All.Where(d => Within(d, from, to) && IsSale(d))
            .SelectMany(d => d.Lines.Where(l => l.DiscountAmount != 0m)
                .Select(l => (Partner: d.PartnerId ?? "", Line: l, d.Currency)))
            .GroupBy(x => (Partner: x.Partner.ToUpperInvariant(), Item: x.Line.ItemId.ToUpperInvariant()))
            .Select(g => new DiscountRow(
                g.First().Partner,
                g.First().Line.ItemId,
                g.Sum(x => x.Line.Quantity),
                g.Sum(x => x.Line.Gross(x.Currency)),
                g.Sum(x => x.Line.DiscountAmount)))
            .OrderByDescending(r => r.Discount).ThenBy(r => r.PartnerId, StringComparer.Ordinal)
            .ToList();

    // Purchases by supplier
    public static IReadOnlyList<SupplierPurchasesRow> BySupplier(DocumentService documents,
        DateOnly? from = null, DateOnly? to = null)
        => documents.All.Where(d => Within(d, from, to) && d.PartnerId is not null
                && d.Type.Code is "PURI" or "PURT" or "PINV" or "SRVINV" or "EXP")
            .GroupBy(d => d.PartnerId, StringComparer.OrdinalIgnoreCase)
            .Select(g => new SupplierPurchasesRow(
                g.Key!, Net(g, "PURI"), Net(g, "PURT"), Net(g, "PINV"),
                Net(g, "SRVINV"), Net(g, "EXP")))
            .OrderByDescending(r => r.Net).ThenBy(r => r.SupplierCode, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Compares the type code exactly and case-sensitively. A group with no document of that type
    /// yields 0, so each supplier row always gets all five columns filled.
    /// </summary>
    internal static decimal Net(IEnumerable<Document> docs, string type)
        => docs.Where(d => d.Type.Code == type).Sum(d => d.Net);

    // Expenses by account
    public static IReadOnlyList<ExpenseCategoryRow> ExpensesByAccount(DocumentService documents,
        DateOnly? from = null, DateOnly? to = null)
        => documents.All.Where(d => Within(d, from, to) && d.Type.Code == "EXP")
            .SelectMany(d => d.Lines.Select(l => (DocId: d.Id, Line: l, d.Currency)))
            .GroupBy(x => x.Line.ItemId, StringComparer.OrdinalIgnoreCase)
            .Select(g => new ExpenseCategoryRow(
                g.Key,
                g.Select(x => x.DocId).Distinct().Count(),
                g.Sum(x => x.Line.Net(x.Currency))))
            .OrderByDescending(r => r.Amount).ThenBy(r => r.AccountCode, StringComparer.Ordinal)
            .ToList();

    // Printer invoices with the quantity of their goods receipt
    public static IReadOnlyList<PrinterInvoiceRow> PrinterInvoices(DocumentService documents,
        DateOnly? from = null, DateOnly? to = null)
        => documents.All.Where(d => Within(d, from, to) && d.Type.Code == "PINV")
            .OrderBy(d => d.Date).ThenBy(d => d.Number, StringComparer.Ordinal)
            .Select(d =>
            {
                // Find may return null for a reference that does not resolve; those are skipped,
                // as are resolved documents of any type other than GRN. The Select is lazy, so
                // Find stops being called once the first GRN is reached.
                var grn = d.References.Select(documents.Find)
                    .FirstOrDefault(x => x is not null && x.Type.Code == "GRN");
                // With no GRN found, the quantity is 0 rather than the invoice's own line
                // quantities. For example, an invoice whose references resolve only to non-GRN
                // documents reports 0 for quantity.
                return new PrinterInvoiceRow(
                    d.Date, d.Number ?? "", d.PartnerId,
                    // without a receipt edition the invoice's own edition is used
                    grn?.EditionId ?? d.EditionId,
                    grn is null ? 0m : grn.Lines.Sum(l => l.Quantity),
                    d.Net, d.Tax, d.Total);
            })
            .ToList();

    // Totals per document type
    public static IReadOnlyList<string> SummaryTypes { get; } =
        new[] { "SINV", "POSI", "SRET", "CSAL", "PURI", "PURT", "EXP", "RCV", "PAY" };

    /// <summary>
    /// Returns one row per entry of SummaryTypes, in that order. A type with no matching documents
    /// still gets a row with count 0 and zero sums. Each type filters All separately, so the nine
    /// types mean nine passes over the documents.
    /// </summary>
    public static IReadOnlyList<DaySummaryRow> Summary(DocumentService documents,
        DateOnly? from = null, DateOnly? to = null)
        => SummaryTypes.Select(type =>
            {
                // Materialising the list lets the count and the three sums below reuse one
                // filtered result instead of re-running the filter four times.
                var docs = documents.All.Where(d => Within(d, from, to) && d.Type.Code == type).ToList();
                // Net, Tax and Total are summed independently from each document's own values, not
                // derived from one another.
                return new DaySummaryRow(type, docs.Count, docs.Sum(d => d.Net), docs.Sum(d => d.Tax), docs.Sum(d => d.Total));
            })
            .ToList();
}
