using PublishingERP.Application;
using PublishingERP.Persistence;
using System.Globalization;

namespace PublishingERP.Presentation;

/// <summary>Where goods the books have already moved are still standing.</summary>
internal static class TransitRows
{
    /// <param name="destination">Where the goods are going; <see langword="null"/> is the whole estate.</param>
    public static IReadOnlyList<InTransitView> Of(ErpSession s, string? destination)
    {
        // One row per dispatch still in transit. Titles are counted once per item id, ignoring
        // case. Days waiting is today minus the dispatch date; a dispatch dated three days ago
        // shows 3.
        return s.Warehouse.InTransit(destination).Select(d => new InTransitView(d.Id, d.Number ?? "",
            Display.Date(d.Date),
            s.Warehouse.DispatchSource(d) is { } source ? Names.Location(s, source) : "",
            Names.Location(s, d.LocationId ?? ""),
            d.Lines.Select(l => l.ItemId).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                .ToString(CultureInfo.InvariantCulture),
            Display.AsQuantity(d.Lines.Sum(l => l.Quantity)),
            (s.Today.DayNumber - d.Date.DayNumber).ToString(CultureInfo.InvariantCulture))).ToList();
    }
}
