using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// What each party still owes on a receivable (or is owed on a payable), entry by entry: the
/// charges that payments have not yet covered.
/// </summary>
public static class OpenItems
{
    /// <summary>
    /// The open items of <paramref name="account"/> in <paramref name="currency"/>, party by party.
    /// For a customer the charges are the debits and the payments the credits; for a supplier the
    /// other way round. Each entry nets its own lines per party; a party's payments are pooled and
    /// applied oldest charge first, as the aging report does, and a charge with something left is
    /// an open item. An item is due on its document's due date where the document has one, and on
    /// its own date where not.
    /// </summary>
    public static IEnumerable<OpenItemRow> Of(Ledger ledger, DocumentService documents, string account, string currency,
        bool forCustomer)
    {
        var moves = ledger.Entries
            .Where(e => string.Equals(e.Currency, currency, StringComparison.OrdinalIgnoreCase))
            .SelectMany(e => e.Lines
                .Where(l => l.PartyCode is not null && string.Equals(l.AccountCode, account, StringComparison.OrdinalIgnoreCase))
                .GroupBy(l => l.PartyCode!, StringComparer.OrdinalIgnoreCase)
                .Select(g => (Entry: e, Party: g.Key, Amount: g.Sum(l => forCustomer ? l.Signed : -l.Signed))));

        var items = new List<OpenItemRow>();
        foreach (var party in moves.GroupBy(m => m.Party, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var charges = new List<(JournalEntry Entry, decimal Original, decimal Open)>();
            var paid = 0m;
            foreach (var m in party.OrderBy(m => m.Entry.Date).ThenBy(m => m.Entry.Number))
            {
                if (m.Amount > 0) charges.Add((m.Entry, m.Amount, m.Amount));
                else paid -= m.Amount;
            }
            for (var i = 0; i < charges.Count && paid > 0; i++)
            {
                var applied = Math.Min(charges[i].Open, paid);
                charges[i] = charges[i] with { Open = charges[i].Open - applied };
                paid -= applied;
            }

            foreach (var (entry, original, open) in charges.Where(c => c.Open > 0))
            {
                var due = entry.SourceType == "Document" && entry.SourceId is { } id ? documents.Find(id)?.ValidUntil : null;
                items.Add(new OpenItemRow(party.Key, entry.Date,
                    entry.DocumentNumber ?? entry.Number.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    due ?? entry.Date, due is not null, original, open));
            }
        }
        return items;
    }
}
