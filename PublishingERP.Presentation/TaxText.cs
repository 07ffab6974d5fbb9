using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>Tax categories as choices, their names, and a summary per category.</summary>
public static class TaxText
{
    public static IReadOnlyList<Choice<TaxCategory>> Choices(decimal standardRate) =>
        TaxCategories.All.Select(c => new Choice<TaxCategory>(c, Name(c, standardRate))).ToList();

    /// <summary>
    /// A rate of 0.15 gives "15" and 0.125 gives "12.5"; trailing zeros are dropped.
    /// </summary>
    public static string Percent(decimal rate) =>
        (rate * 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    public static string Name(TaxCategory c, decimal standardRate) => c switch
    {
        TaxCategory.Standard => Texts.Format("Tax.Standard", Percent(standardRate)),
        TaxCategory.ZeroRated => Texts.Get("Tax.Zero"),
        TaxCategory.Exempt => Texts.Get("Tax.Exempt"),
        _ => Texts.Get("Tax.OutOfScope"),
    };

    /// <summary>
    /// The net amount of each tax category separately, with the tax of the standard-rated lines.
    /// Empty when everything is at the standard rate.
    /// </summary>
    public static string Summary(IReadOnlyCollection<DocumentLine> lines, Currency c, decimal standardRate)
    {
        // Nothing to summarise when there are no lines or all share the standard rate; the caller
        // then shows an empty summary.
        if (lines.Count == 0 || lines.All(l => l.TaxCategory == TaxCategory.Standard))
            return "";
        var parts = new List<string>();
        // Iterating TaxCategories.All rather than grouping the lines keeps the parts in a fixed
        // category order, skipping categories with no lines.
        foreach (var cat in TaxCategories.All)
        {
            var group = lines.Where(l => l.TaxCategory == cat).ToList();
            if (group.Count == 0) continue;
            // Money shows a zero net as an empty string, so a category whose lines cancel out
            // still appears, with a blank amount.
            var net = Display.Money(group.Sum(l => l.Net(c)), c.Decimals);
            // Only the standard category states a tax figure; the other categories list their net
            // alone.
            parts.Add(cat == TaxCategory.Standard
                ? Texts.Format("Tax.SummaryStandard", Name(cat, standardRate), net,
                    Display.Money(TaxCalculation.Of(group, c), c.Decimals))
                : Texts.Format("Tax.SummaryOther", Name(cat, standardRate), net));
        }
        return string.Join("   |   ", parts);
    }
}
