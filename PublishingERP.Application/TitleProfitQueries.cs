using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// Title profit and loss, drawn from posted documents and the stock moves they caused: what came in from print,
/// what was sold and returned, what was written off, and what is still held.
/// </summary>
public sealed class TitleProfitQueries
{
    /// <summary>The stock-adjustment type <c>ADJ</c> — the conventional write-off of damaged, pulped or lost stock.</summary>
    public const string WriteOffType = "ADJ";

    private readonly DocumentService _documents;
    private readonly InventoryEngine _inventory;
    private readonly PublishingCatalog _catalog;
    private readonly Currency _currency;

    public TitleProfitQueries(DocumentService documents, InventoryEngine inventory, PublishingCatalog catalog, Currency currency)
    {
        _documents = documents;
        _inventory = inventory;
        _catalog = catalog;
        _currency = currency;
    }

    /// <param name="from">
    /// Earned from this date on — and the write-offs are counted from then. Inventory's value is a stock-on-hand
    /// figure with no period to measure it against, so its books are carried throughout regardless.
    /// </param>
    public TitleProfitReport Report(DateOnly? from = null, DateOnly? to = null)
    {
        // A null bound leaves that side open, and both bounds are inclusive.
        bool InPeriod(DateOnly d) => (from is null || d >= from) && (to is null || d <= to);

        var documents = _documents.All.Where(d => d.Status == DocumentStatus.Posted && InPeriod(d.Date)).ToList();
        // ToDictionary throws if two documents share an Id that differs only in case.
        var kindOf = documents.ToDictionary(d => d.Id, d => d.Type.Code, StringComparer.OrdinalIgnoreCase);

        // Sales documents, with returns counted negative.
        static bool Sold(string code) => code is "SINV" or "SRET" or "CSAL" or "POSI";

        // SRET lines carry a -1 sign, so 10 copies sold and 2 returned give a quantity of 8, with
        // revenue reduced the same way.
        var sales = documents.Where(d => Sold(d.Type.Code))
            .SelectMany(d => d.Lines.Select(l => (Sign: d.Type.Code == "SRET" ? -1m : 1m, Line: l, d.Currency)))
            .GroupBy(x => x.Line.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (
                Quantity: g.Sum(x => x.Sign * x.Line.Quantity),
                Revenue: g.Sum(x => x.Sign * x.Line.Net(x.Currency))), StringComparer.OrdinalIgnoreCase);

        // Only moves from posted documents inside the period are kept, so every kindOf[m.SourceId]
        // lookup below is guaranteed to find its key.
        var moves = _inventory.Moves.Where(m => m.SourceType == "Document" && kindOf.ContainsKey(m.SourceId)).ToList();

        // The conventional write-off types are ADJ adjustments and STK takes — counted net, like a sale's credit note.
        decimal Moved(string itemId, Func<string, bool> type, bool outgoing) =>
            moves.Where(m => string.Equals(m.ItemId, itemId, StringComparison.OrdinalIgnoreCase) && type(kindOf[m.SourceId])
                && (outgoing ? m.QuantityOut > 0 : m.QuantityIn > 0)).Sum(m => m.Value);
        static bool Received(string t) => t is "GRN" or "OST";

        var rows = new List<TitleProfitRow>();
        foreach (var bookEntity in _catalog.Books.OrderBy(b => b.Id, StringComparer.Ordinal))
        {
            var editions = _catalog.EditionsOf(bookEntity.Id);
            // Books with no editions get no row.
            if (editions.Count == 0) continue;

            decimal soldQuantity = 0, revenue = 0;
            decimal receivedQuantity = 0, receivedValue = 0, costOfSales = 0, writeOffValue = 0, onHand = 0, carrying = 0;

            // Distinct, so a stock item shared by several editions is counted only once for the
            // title.
            foreach (var item in editions.Select(e => e.StockItemId).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (sales.TryGetValue(item, out var sold)) { soldQuantity += sold.Quantity; revenue += sold.Revenue; }
                receivedQuantity += moves.Where(m => string.Equals(m.ItemId, item, StringComparison.OrdinalIgnoreCase) && Received(kindOf[m.SourceId]) && m.QuantityIn > 0).Sum(m => m.QuantityIn);

                receivedValue += Moved(item, Received, false);
                // Value of stock leaving on sales, less the value coming back on SRET returns.
                costOfSales += Moved(item, t => t is "SINV" or "CSAL" or "POSI", true) - Moved(item, t => t == "SRET", false);
                // STK takes count both ways: 5 copies out and 2 found gives a net write-off value
                // of 3 copies' worth.
                writeOffValue += Moved(item, t => t is WriteOffType or "STK", true) - Moved(item, t => t == "STK", false);
                // On-hand quantity and value ignore the period and reflect current stock.
                onHand += _inventory.QuantityOnHand(item);
                carrying += _inventory.InventoryValue(item);
            }

            rows.Add(new TitleProfitRow(
                bookEntity.Id, bookEntity.Title, bookEntity.AuthorPartyCode, editions.Count, receivedQuantity,
                _currency.Round(receivedValue), soldQuantity, _currency.Round(revenue), _currency.Round(costOfSales), _currency.Round(writeOffValue),
                onHand, _currency.Round(carrying)));
        }

        // Highest revenue first, with ties ordered by BookId so the order is stable.
        return new TitleProfitReport(rows.OrderByDescending(r => r.Revenue).ThenBy(r => r.BookId, StringComparer.Ordinal).ToList());
    }
}
