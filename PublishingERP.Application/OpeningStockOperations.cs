using System;
using System.Collections.Generic;
using System.Linq;
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// Opening stock balances — the start-of-life quantity and value of every stock
/// line, proved against the opening journal entry. It posts no journal of its
/// own: the opening entry carries the value, and this document carries the units.
/// </summary>
public sealed class OpeningStockOperations
{
    /// <summary>
    /// Document type code; Posted() finds the single posted opening-stock document by this code, so
    /// changing it orphans any already-posted OST.
    /// </summary>
    public const string Type = "OST";

    private readonly DocumentService _documents;
    private readonly InventoryEngine _inventory;
    private readonly Ledger _ledger;
    private readonly ChartOfAccounts _chart;
    private readonly AccountMapping _mapping;
    private readonly VoucherOperations _vouchers;
    private readonly UnitOfWork _transaction;
    private readonly Currency _currency;
    private readonly string _companyId;
    private readonly string _branchId;

    public OpeningStockOperations(
        DocumentService documents, InventoryEngine inventory, Ledger ledger,
        ChartOfAccounts chart, AccountMapping mapping, VoucherOperations vouchers,
        UnitOfWork transaction, Currency currency, string companyId, string branchId)
    {
        _documents = documents;
        _inventory = inventory;
        _ledger = ledger;
        _chart = chart;
        _mapping = mapping;
        _vouchers = vouchers;
        _transaction = transaction;
        _currency = currency;
        _companyId = companyId;
        _branchId = branchId;
    }

    /// <summary>The posted opening entry the stock validates against.</summary>
    public Document? OpeningEntry => _vouchers.ActiveOpening();

    /// <summary>The posted OST document, or null.</summary>
    public Document? Posted() => _documents.All.FirstOrDefault(d =>
        d.Type.Code == Type && d.Status == DocumentStatus.Posted);

    // ---------------------------------------------------------------- roles ---

    /// <summary>
    /// The inventory role an item's balance rests on, by what the item is and
    /// where it sits.
    /// </summary>
    public string RoleFor(string itemId, string locationId)
    {
        // Resolving the location first makes an unknown location fail before the item lookup.
        var location = _inventory.Location(locationId);
        var item = Item(itemId);
        // Distributor stock is held on consignment whatever else the item is, but only goods may
        // sit there; materials at a distributor are refused.
        if (location.Kind == LocationKind.Consignment)
        {
            if (!StockItemKinds.IsGoods(item.Kind))
                throw new DomainException(
                    $"الصنف {item.Id} خامة؛ الخامات لا تكون أمانة لدى موزع.");
            return "Inventory.Consignment";
        }
        return StockItemKinds.IsGoods(item.Kind) ? "Inventory.Books" : "Inventory.Materials";
    }

    // ---------------------------------------------------------------- check ---

    /// <summary>
    /// Every mapped inventory role, with its value in the opening entry and in
    /// the lines — read access the screen shows before post.
    /// </summary>
    public IReadOnlyList<OpeningStockCheck> Check(IEnumerable<OpeningStockLine> lines)
    {
        var entry = OpeningEntry;
        // With no opening entry, or one without a journal number, every role reads zero on the
        // entry side.
        var entryLines = entry?.JournalEntryNumber is long number
            ? _ledger.Get(number).Lines
            : Array.Empty<JournalLine>();
        // RoleFor throws on an unknown item or a material at a distributor, so Check fails rather
        // than dropping such a line.
        var totals = lines
            .GroupBy(l => RoleFor(l.ItemId, l.LocationId))
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Value));
        // Only mapped roles are compared; lines whose role is unmapped are summed but never
        // checked against the entry.
        return new[] { "Inventory.Books", "Inventory.Consignment", "Inventory.Materials" }
            .Where(_mapping.IsMapped)
            .Select(role =>
            {
                var code = _mapping.Resolve(role);
                // Net debit per account: a 1,000 debit and a 200 credit on the books account give
                // 800 to match.
                var onEntry = entryLines
                    .Where(l => string.Equals(l.AccountCode, code, StringComparison.OrdinalIgnoreCase))
                    .Sum(l => l.Side == Side.Debit ? l.Amount.Amount : -l.Amount.Amount);
                // A role with no lines compares against zero, so a nonzero entry balance still
                // mismatches.
                return new OpeningStockCheck(role, code, _chart.Get(code).Name, onEntry,
                    totals.GetValueOrDefault(role));
            })
            .ToList();
    }

    // ----------------------------------------------------------------- post ---

    /// <summary>
    /// Approves the lines and posts the movements + the OST document. Refuses
    /// while the opening entry is absent, while a document already posts,
    /// when any item already moved, or when the lines do not total each
    /// inventory account of the entry exactly — and names the mismatch.
    /// </summary>
    public Document Post(IReadOnlyList<OpeningStockLine> lines)
    {
        // All checks and postings run in one unit of work, so a refusal part-way leaves no
        // document or receipt behind.
        return _transaction.Run("OpeningStock", () =>
        {
            var entry = OpeningEntry
                ?? throw new DomainException(
                    "لا قيد افتتاحي ساري. رحّله أولًا: أرصدة المخزون تطابق حسابات المخزون فيه بالقرش.");
            var prior = Posted();
            if (prior is not null)
                throw new DomainException(
                    $"أرصدة المخزون الافتتاحية مرحّلة بالفعل بالمستند {prior.Number}؛ لا تُرحَّل مرتين.");
            if (lines.Count == 0) throw new DomainException("لا سطور في أرصدة المخزون الافتتاحية.");

            // A balance after movements would corrupt every later FIFO layer,
            // so it is refused.
            var pairs = new HashSet<(string, string)>();
            foreach (var line in lines)
            {
                var item = Item(line.ItemId);
                _inventory.Location(line.LocationId);
                // Duplicates are keyed case-insensitively on item and location, matching how items
                // are looked up.
                if (!pairs.Add((item.Id.ToUpperInvariant(), line.LocationId.ToUpperInvariant())))
                    throw new DomainException($"الصنف {item.Id} مكرر في الموقع {line.LocationId}.");
                if (line.Quantity <= 0m) throw new DomainException($"كمية {item.Id} موجبة.");
                if (line.Value < 0m) throw new DomainException($"قيمة {item.Id} لا تكون سالبة.");
                // Values must already be at currency precision, since matching against the entry
                // is exact.
                if (_currency.Round(line.Value) != line.Value)
                    throw new DomainException(
                        $"قيمة {item.Id} بدقة العملة ({_currency.Decimals} خانات).");
                // Any earlier move of the item, at any location, refuses the whole post.
                if (_inventory.Moves.Any(m => string.Equals(m.ItemId, item.Id,
                        StringComparison.OrdinalIgnoreCase)))
                    throw new DomainException(
                        $"للصنف {item.Id} حركات مخزنية؛ الرصيد الافتتاحي يسبق كل حركة.");
            }

            // Runs after the per-line checks, which catch a duplicate or invalid line before the
            // totals are compared.
            var mismatches = Check(lines).Where(c => !c.Matches).ToList();
            if (mismatches.Count > 0)
                throw new DomainException(
                    "أرصدة المخزون لا تطابق القيد الافتتاحي: " + string.Join("؛ ", mismatches
                        .Select(c => $"{c.AccountCode} {c.AccountName}: في القيد {c.InOpeningEntry}، وفي الأرصدة {c.InLines}")) + ".");

            var document = _documents.Create(Type, entry.Date, _companyId, _branchId,
                _currency, null, null, null, $"مطابق للقيد الافتتاحي {entry.Number}");
            // Unit price is value over quantity, e.g. 1,000 over 3 units gives 333.33…; quantity
            // is positive here, so the division cannot be by zero.
            foreach (var line in lines)
                document.AddLine(new DocumentLine(line.ItemId, line.Quantity,
                    line.Value / line.Quantity, 0m, 0m, TaxCategory.ZeroRated));
            // The number is assigned after approval and before the receipts, whose narration
            // quotes it.
            _documents.Approve(document);
            _documents.AssignNumber(document);

            // Receipts carry the full line value rather than price times quantity, so rounding in
            // the unit price never shifts the stock value.
            foreach (var line in lines)
                _inventory.Receive(entry.Date, Item(line.ItemId).Id, line.LocationId,
                    line.Quantity, line.Value, "Document", document.Id,
                    "رصيد افتتاحي " + document.Number);

            _documents.Post(document);
            return document;
        });
    }

    private StockItem Item(string itemId) =>
        _inventory.Items.FirstOrDefault(i =>
            string.Equals(i.Id, itemId, StringComparison.OrdinalIgnoreCase))
        ?? throw new DomainException($"صنف غير معرّف: {itemId}");
}
