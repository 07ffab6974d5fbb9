using System.Collections.Generic;
using System.Linq;
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// Pure POS money math, kept away from the DbContext so the rules that decide what a customer is
/// charged are testable without a server. The effective rate is resolved from the receipt's tax
/// category via the category's rule.
public static class PosMath
{
    /// <summary>
    /// Net is rounded twice: quantity times price is rounded before the discount is taken off, then
    /// again after, so e.g. 3 x 1.335 = 4.005 rounds first, then the discount applies.
    /// </summary>
    public static decimal LineNet(PosReceiptLine l, Currency c) => c.Round(c.Round(l.Quantity * l.UnitPrice) - l.Discount);

    /// Total charged to the customer.
    ///   Each line's net is rounded, the rounded nets are summed, and for tax-exclusive prices the VAT
    ///   on that sum is rounded once and added.
    public static decimal Total(IEnumerable<PosReceiptLine> lines, PosSettings settings, decimal vatRate, Currency c)
    {
        // Summing rounded nets means the total equals the sum of the amounts printed per line.
        var gross = lines.Sum(l => LineNet(l, c));                            // SUM of the rounded line nets
        if (!settings.PricesIncludeTax)
            return gross + c.Round(gross * TaxCategories.RateFor(settings.Tax, vatRate)); // VAT on the rounded net, then round
        return gross;                                                        // tax-inclusive: the gross is the total
    }

    /// The VAT shown separately. Inclusive prices carry tax inside the gross:
    ///   Tax = (gross * r) / (1 + r)
    /// Multiplying before dividing keeps the full precision r has.
    public static decimal Tax(IEnumerable<PosReceiptLine> lines, PosSettings settings, decimal vatRate, Currency c)
    {
        // Materialized once so the lines are enumerated a single time.
        var ls = lines.ToList();
        var r = TaxCategories.RateFor(settings.Tax, vatRate);
        var gross = ls.Sum(l => LineNet(l, c));
        if (!settings.PricesIncludeTax)
            return c.Round(gross * r);                                        // tax on the net
        // Tax-inclusive: with r = 0.2 and gross 120, tax is 120 * 0.2 / 1.2 = 20.
        return c.Round(gross * r / (1m + r));                                 // tax inside the gross
    }
}
