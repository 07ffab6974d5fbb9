using PublishingERP.Domain;

namespace PublishingERP.Application;

// Stock reports over the stock moves and the posted documents that caused them.
//
// Read-only, like TradeReports: quantities are summed from InventoryEngine.Moves, values come from
// the engine's own average cost, and a move belongs to a report through its source document
// (SourceType "Document", SourceId the document's id).
public static class StockReports
{
    /// <summary>The documents that adjust stock: a write-off (ADJ) and a count's settlement (STK).</summary>
    private static bool IsAdjustment(string typeCode) => typeCode is "ADJ" or "STK";

    /// <summary>The posted document a move came from, or null for any other source.</summary>
    private static Document? Source(DocumentService documents, StockMove m)
        => m.SourceType == "Document" && documents.Find(m.SourceId) is { Status: DocumentStatus.Posted } d ? d : null;

    /// <summary>Every move of each document, in the order they were made.</summary>
    private static Dictionary<string, List<StockMove>> MovesByDocument(InventoryEngine inventory)
        => inventory.Moves.Where(m => m.SourceType == "Document")
            .GroupBy(m => m.SourceId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether a location is a distributor's consignment stock rather than the house's own.</summary>
    private static Func<string, bool> Consigned(InventoryEngine inventory)
    {
        var consigned = inventory.Locations.Where(l => l.Kind == LocationKind.Consignment)
            .Select(l => l.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return consigned.Contains;
    }

    /// <summary>
    /// Every item that holds stock or value: the copies in the house's own locations and at the
    /// distributors', its average cost and its stock value. By item code.
    /// </summary>
    public static IReadOnlyList<StockValuationRow> Valuation(InventoryEngine inventory)
    {
        var consigned = Consigned(inventory);
        var held = inventory.Moves.GroupBy(m => m.ItemId).ToDictionary(g => g.Key, g => (
            Own: g.Where(m => !consigned(m.LocationId)).Sum(m => m.QuantityIn - m.QuantityOut),
            Consigned: g.Where(m => consigned(m.LocationId)).Sum(m => m.QuantityIn - m.QuantityOut)));
        return inventory.Items.OrderBy(i => i.Id, StringComparer.Ordinal)
            .Select(i =>
            {
                var (own, away) = held.GetValueOrDefault(i.Id);
                return new StockValuationRow(i.Id, own, away, inventory.AverageCost(i.Id), inventory.InventoryValue(i.Id));
            })
            .Where(r => r.Quantity != 0 || r.Value != 0)
            .ToList();
    }

    /// <summary>
    /// Goods in stock that no sale has taken out for at least <paramref name="days"/> days. The
    /// idle days run from the last sale, or, for an item never sold, from its first receipt
    /// (<see cref="SlowItemRow.Since"/>). Longest idle first.
    /// </summary>
    public static IReadOnlyList<SlowItemRow> Slow(InventoryEngine inventory, DocumentService documents,
        DateOnly today, int days)
    {
        var lastSale = new Dictionary<string, DateOnly>();
        var firstIn = new Dictionary<string, DateOnly>();
        var onHand = new Dictionary<string, decimal>();
        foreach (var m in inventory.Moves)
        {
            onHand[m.ItemId] = onHand.GetValueOrDefault(m.ItemId) + m.QuantityIn - m.QuantityOut;
            if (m.QuantityIn > 0 && (!firstIn.TryGetValue(m.ItemId, out var first) || m.Date < first))
                firstIn[m.ItemId] = m.Date;
            if (m.QuantityOut > 0 && Source(documents, m) is { } d && TradeReports.IsSale(d)
                && (!lastSale.TryGetValue(m.ItemId, out var last) || m.Date > last))
                lastSale[m.ItemId] = m.Date;
        }

        var rows = new List<SlowItemRow>();
        foreach (var item in inventory.Items.Where(i => i.Kind.IsGoods()))
        {
            var quantity = onHand.GetValueOrDefault(item.Id);
            if (quantity <= 0) continue;
            DateOnly? sold = lastSale.TryGetValue(item.Id, out var s) ? s : null;
            DateOnly? since = sold ?? (firstIn.TryGetValue(item.Id, out var f) ? f : null);
            var idle = since is { } from ? today.DayNumber - from.DayNumber : 0;
            if (since is null || idle < days) continue;
            rows.Add(new SlowItemRow(item.Id, quantity, inventory.InventoryValue(item.Id), sold, since, idle));
        }
        return rows.OrderByDescending(r => r.IdleDays).ThenBy(r => r.ItemId, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Active goods whose own stock is below <paramref name="threshold"/>, with the copies sold
    /// over the last <paramref name="window"/> days (today included) and the copies still awaited
    /// from open print orders. With a <paramref name="location"/>, the stock and the sales are that
    /// location's alone and nothing is counted as consigned.
    /// </summary>
    public static IReadOnlyList<LowStockRow> Low(InventoryEngine inventory, DocumentService documents,
        PublishingCatalog catalog, IReadOnlyList<PrintOrderRow> orders, DateOnly today, decimal threshold, int window,
        string? location = null)
    {
        var consigned = Consigned(inventory);
        bool Here(string id) => location is null || string.Equals(id, location, StringComparison.OrdinalIgnoreCase);
        var first = today.AddDays(1 - window);

        var own = new Dictionary<string, decimal>();
        var away = new Dictionary<string, decimal>();
        var sold = new Dictionary<string, decimal>();
        foreach (var m in inventory.Moves.Where(m => Here(m.LocationId)))
        {
            var held = location is null && consigned(m.LocationId) ? away : own;
            held[m.ItemId] = held.GetValueOrDefault(m.ItemId) + m.QuantityIn - m.QuantityOut;
            if (m.QuantityOut > 0 && m.Date >= first && m.Date <= today
                && Source(documents, m) is { } d && TradeReports.IsSale(d))
                sold[m.ItemId] = sold.GetValueOrDefault(m.ItemId) + m.QuantityOut;
        }

        // An open order awaits its remaining copies of the edition's stock item.
        var onOrder = orders.Where(o => !o.IsComplete)
            .Select(o => (Item: catalog.FindEdition(o.EditionId)?.StockItemId, o.Remaining))
            .Where(x => x.Item is not null)
            .GroupBy(x => x.Item!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Remaining), StringComparer.OrdinalIgnoreCase);

        return inventory.Items.Where(i => i.IsActive && i.Kind.IsGoods())
            .OrderBy(i => i.Id, StringComparer.Ordinal)
            .Select(i => new LowStockRow(i.Id, own.GetValueOrDefault(i.Id), away.GetValueOrDefault(i.Id),
                sold.GetValueOrDefault(i.Id), onOrder.GetValueOrDefault(i.Id)))
            .Where(r => r.Own < threshold)
            .ToList();
    }

    /// <summary>
    /// Each stock line of the posted write-offs and count settlements in the period: what came in
    /// (a surplus) or went out (a shortage), where, and at what value. By date and number.
    /// </summary>
    public static IReadOnlyList<StockAdjustmentRow> Adjustments(InventoryEngine inventory, DocumentService documents,
        DateOnly? from, DateOnly? to)
    {
        var moves = MovesByDocument(inventory);
        return documents.All.Where(d => TradeReports.Within(d, from, to) && IsAdjustment(d.Type.Code))
            .OrderBy(d => d.Date).ThenBy(d => d.Number, StringComparer.Ordinal)
            .SelectMany(d => (moves.GetValueOrDefault(d.Id) ?? []).Select(m => new StockAdjustmentRow(
                d.Date, d.Number ?? "", d.Type.Code, d.Type.Name, m.ItemId, m.LocationId,
                m.QuantityIn, m.QuantityOut, m.Value)))
            .ToList();
    }

    /// <summary>
    /// Each line of the posted transfer documents (TRN: between the house's warehouses, a
    /// shipment into transit and its arrival) in the period: the item, where it left, where it
    /// arrived, how many copies and their value. Each line is a pair of moves, out then in.
    /// </summary>
    public static IReadOnlyList<StockTransferRow> Transfers(InventoryEngine inventory, DocumentService documents,
        DateOnly? from, DateOnly? to)
    {
        var moves = MovesByDocument(inventory);
        var rows = new List<StockTransferRow>();
        foreach (var d in documents.All.Where(d => TradeReports.Within(d, from, to) && d.Type.Code == "TRN")
                     .OrderBy(d => d.Date).ThenBy(d => d.Number, StringComparer.Ordinal))
        {
            var own = moves.GetValueOrDefault(d.Id) ?? [];
            var outs = own.Where(m => m.QuantityOut > 0).ToList();
            var ins = own.Where(m => m.QuantityIn > 0).ToList();
            for (var i = 0; i < outs.Count && i < ins.Count; i++)
                rows.Add(new StockTransferRow(d.Date, d.Number ?? "", outs[i].ItemId, outs[i].LocationId,
                    ins[i].LocationId, outs[i].QuantityOut, outs[i].Value));
        }
        return rows;
    }

    /// <summary>
    /// Every edition with its print run, the copies its posted goods receipts (GRN) brought in and
    /// the last of them, the printer of that last receipt, and the copies of it in stock now. By
    /// book, then edition.
    /// </summary>
    public static IReadOnlyList<EditionRegisterRow> Editions(PublishingCatalog catalog, InventoryEngine inventory,
        DocumentService documents)
    {
        var receipts = documents.All
            .Where(d => d.Status == DocumentStatus.Posted && d.Type.Code == "GRN" && d.EditionId is not null)
            .GroupBy(d => d.EditionId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.OrderBy(d => d.Date).ThenBy(d => d.Number, StringComparer.Ordinal).ToList(),
                StringComparer.OrdinalIgnoreCase);
        return catalog.Editions
            .OrderBy(e => e.BookId, StringComparer.Ordinal).ThenBy(e => e.Id, StringComparer.Ordinal)
            .Select(e =>
            {
                var received = receipts.GetValueOrDefault(e.Id) ?? [];
                var last = received.LastOrDefault();
                return new EditionRegisterRow(e.Id, e.BookId, e.PrintRun,
                    received.SelectMany(d => d.Lines).Sum(l => l.Quantity),
                    last?.Date, last?.PartnerId, inventory.QuantityOnHand(e.StockItemId));
            })
            .ToList();
    }

    /// <summary>
    /// Per distributor, the sales statements (CSAL) posted in the period: how many, the copies,
    /// net and tax, the commission their entries booked (read through
    /// <paramref name="commission"/> from each statement's journal entry) and the last
    /// statement's date. Largest net first.
    /// </summary>
    public static IReadOnlyList<DistributorSalesRow> DistributorSales(DocumentService documents,
        Func<long, decimal> commission, DateOnly? from, DateOnly? to)
        => documents.All.Where(d => TradeReports.Within(d, from, to) && d.Type.Code == "CSAL" && d.PartnerId is not null)
            .GroupBy(d => d.PartnerId, StringComparer.OrdinalIgnoreCase)
            .Select(g => new DistributorSalesRow(
                g.Key,
                g.Count(),
                g.SelectMany(d => d.Lines).Sum(l => l.Quantity),
                g.Sum(d => d.Net),
                g.Sum(d => d.Tax),
                g.Where(d => d.JournalEntryNumber is not null).Sum(d => commission(d.JournalEntryNumber!.Value)),
                g.Max(d => d.Date)))
            .OrderByDescending(r => r.Net).ThenBy(r => r.DistributorCode, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Distributors holding consigned copies who have sent no sales statement for at least
    /// <paramref name="days"/> days: the copies they hold and their value at average cost, the
    /// last statement and the last delivery. The idle days run from the last statement, else the
    /// last delivery, else the first copies that reached them. Longest idle first.
    /// </summary>
    public static IReadOnlyList<IdleDistributorRow> IdleDistributors(InventoryEngine inventory, DocumentService documents,
        Currency currency, DateOnly today, int days)
    {
        DateOnly? Last(string type, string partner) => documents.All
            .Where(d => d.Status == DocumentStatus.Posted && d.Type.Code == type
                && string.Equals(d.PartnerId, partner, StringComparison.OrdinalIgnoreCase))
            .Select(d => (DateOnly?)d.Date).Max();

        var rows = new List<IdleDistributorRow>();
        foreach (var partner in inventory.Locations
                     .Where(l => l.Kind == LocationKind.Consignment && l.PartnerId is not null)
                     .GroupBy(l => l.PartnerId!, StringComparer.OrdinalIgnoreCase))
        {
            var theirs = partner.Select(l => l.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var moves = inventory.Moves.Where(m => theirs.Contains(m.LocationId)).ToList();
            var held = moves.GroupBy(m => m.ItemId)
                .Select(g => (Item: g.Key, Quantity: g.Sum(m => m.QuantityIn - m.QuantityOut)))
                .Where(x => x.Quantity != 0).ToList();
            var quantity = held.Sum(x => x.Quantity);
            if (quantity <= 0) continue;

            var sale = Last("CSAL", partner.Key);
            var delivery = Last("CDLV", partner.Key);
            var since = sale ?? delivery ?? moves.Where(m => m.QuantityIn > 0).Select(m => (DateOnly?)m.Date).Min();
            var idle = since is { } d ? today.DayNumber - d.DayNumber : 0;
            if (since is null || idle < days) continue;
            rows.Add(new IdleDistributorRow(partner.Key, quantity,
                currency.Round(held.Sum(x => x.Quantity * inventory.AverageCost(x.Item))), sale, delivery, idle));
        }
        return rows.OrderByDescending(r => r.IdleDays).ThenBy(r => r.DistributorCode, StringComparer.Ordinal).ToList();
    }
}
