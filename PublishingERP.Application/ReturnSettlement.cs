using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// نتيجة تسوية إشعار المرتجع: سطور الإشعار، وتسوية الضريبة، والصافي والضريبة،
/// والإجمالي منهما.</summary>
public sealed record ReturnSettlementResult(IReadOnlyList<DocumentLine> Lines, decimal TaxAdjustment, decimal Net, decimal Tax)
{
    public decimal Total => Net + Tax;
}

/// <summary>
/// تسوية إشعار المرتجع على فاتورته، بعد ما ردَّته المرتجعات السابقة.
///
/// الخصم يُقسَم كما قُسِم في الفاتورة: نصيب كل صنف من الخصم على نصيبه من الكمية، تقريبًا
/// إلى أقرب هللة. ولأن مجموع التقريبات قد ينحرف عن الخصم الكلي، يأخذ المرتجع الذي يُغلق
/// ما بقي من الصنف باقي الإجمالي والخصم كما هو؛ وإذا رُدّت الفاتورة كلها تُحمَّل فوارق
/// الضريبة على تسوية الضريبة.</summary>
public static class ReturnSettlement
{
    /// <summary>
    /// Precondition: each returned quantity is positive and no more than what is still open for
    /// that item.
    /// </summary>
    public static ReturnSettlementResult Settle(
        Document invoice,
        IReadOnlyList<Document> previous,
        IReadOnlyList<(string ItemId, decimal Quantity)> quantities,
        Currency currency)
    {
        var lines = new List<DocumentLine>();
        // Quantities left to return per item, matched case-insensitively so that differently cased
        // item codes count as the same item.
        var remaining = invoice.Lines.GroupBy(l => l.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity), StringComparer.OrdinalIgnoreCase);
        foreach (var old in previous.SelectMany(d => d.Lines))
            if (remaining.ContainsKey(old.ItemId)) remaining[old.ItemId] -= old.Quantity;

        foreach (var (itemId, qty) in quantities)
        {
            // An item can span several invoice lines; the new line takes its code, rate and tax
            // category from the first.
            var src = invoice.Lines.Where(x => string.Equals(x.ItemId, itemId, StringComparison.OrdinalIgnoreCase)).ToList();
            if (src.Count == 0) throw new DomainException($"الصنف {itemId} ليس في الفاتورة {invoice.Number}.");
            var prior = previous.SelectMany(d => d.Lines)
                .Where(x => string.Equals(x.ItemId, itemId, StringComparison.OrdinalIgnoreCase)).ToList();
            var srcQty = src.Sum(x => x.Quantity);
            var srcGross = src.Sum(x => x.Gross(currency));
            var srcDisc = src.Sum(x => x.DiscountAmount);
            var priorQty = prior.Sum(x => x.Quantity);

            // إذا أغلق المرتجع ما بقي من الصنف، يأخذ السطر باقي الإجمالي والخصم
            // بعد المرتجعات السابقة، فتُمتصّ فوارق التقريب؛ وإلا يُقسم الخصم على
            // نسبة الكمية.
            var left = srcQty - priorQty;
            var refunded = prior.Sum(x => x.Gross(currency));
            // When this return takes exactly what is left of the item, the line gets the
            // unrefunded gross and discount instead of a pro-rata share, so the returns together
            // equal the invoice to the halala. Example: discount 10.00 over 3 units gives 3.33 per
            // unit twice, then 3.34 for the last.
            lines.Add(qty == left
                ? new DocumentLine(src[0].ItemId, qty, (srcGross - refunded) / qty, srcDisc - prior.Sum(x => x.DiscountAmount), src[0].TaxRate, src[0].TaxCategory)
                : new DocumentLine(src[0].ItemId, qty, srcGross / srcQty, currency.Round(srcDisc * qty / srcQty), src[0].TaxRate, src[0].TaxCategory));
            remaining[src[0].ItemId] -= qty;
        }

        var tax = TaxCalculation.Of(lines, currency);
        // The tax remainder is absorbed only when every invoiced item has been fully returned; a
        // partial return keeps the tax computed from its lines.
        var taxAdj = remaining.Values.All(v => v == 0m)
            ? invoice.Tax - previous.Sum(d => d.Tax) - tax
            : 0m;
        return new ReturnSettlementResult(lines, taxAdj, lines.Sum(l => l.Net(currency)), tax + taxAdj);
    }
}
