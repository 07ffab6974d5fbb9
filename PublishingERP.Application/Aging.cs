using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>One row of the aging report: a party split by how old each outstanding balance is.</summary>
public sealed record AgingRow(string PartyCode, decimal Current, decimal Days30, decimal Days60, decimal Days90, decimal Older)
{
    /// <summary>
    /// Can be negative when a party has paid more than it owes.
    /// </summary>
    public decimal Total => Current + Days30 + Days60 + Days90 + Older;
}

/// <summary>An aging report - each party's outstanding balance bucketed by days past due.</summary>
public sealed record AgingReport(string AccountCode, DateOnly AsOf, IReadOnlyList<AgingRow> Rows)
{
    /// <summary>
    /// Report totals are recomputed from the rows on every access.
    /// </summary>
    public decimal Total => Rows.Sum(r => r.Total);
    public decimal Current => Rows.Sum(r => r.Current);
    public decimal Days30 => Rows.Sum(r => r.Days30);
    public decimal Days60 => Rows.Sum(r => r.Days60);
    public decimal Days90 => Rows.Sum(r => r.Days90);
    public decimal Older => Rows.Sum(r => r.Older);
}

/// <summary>Queries over journals - aging reports.</summary>
public static class AgingQueries
{
    /// <summary>
    /// Ages the open balance of <paramref name="accountCode"/> for one party at a time, as of
    /// <paramref name="asOf"/> (debit-normal - e.g. receivables). Debits are treated as invoices, credits
    /// as payments, applied **oldest first** (FIFO): credits knock down the oldest debits; what's left is
    /// assigned to buckets by how many days the open debit is from <paramref name="asOf"/>
    /// (0-30 Current, 31-60, 61-90, 91-120, 120+).
    /// </summary>
    public static AgingReport Aging(Ledger ledger, string accountCode, string currency, DateOnly asOf, bool debitSide = true)
    {
        // Bins by day count: 0-30 / 31-60 / 61-90 / 91-120 / 120+.
        var lines = ledger.Entries
            .Where(e => string.Equals(e.Currency, currency, StringComparison.OrdinalIgnoreCase) && e.Date <= asOf)
            .SelectMany(e => e.Lines.Where(l => l.PartyCode is not null
                                                && string.Equals(l.AccountCode, accountCode, StringComparison.OrdinalIgnoreCase))
                                    .Select(l => (Date: e.Date, Number: e.Number, Party: l.PartyCode!,
                                                  Amount: debitSide ? l.Signed : -l.Signed)));   // debit-normal: + = debit, i.e. +charge minus credit

        var rows = new List<AgingRow>();
        // Party names are grouped case-insensitively but sorted ordinally, so one party spelled in
        // two cases becomes a single row keyed by whichever spelling appears first.
        foreach (var party in lines.GroupBy(x => x.Party, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // apply credits (negatives) to the oldest debits (FIFO)
            var debits = new List<(DateOnly Date, decimal Remaining)>();
            decimal creditsToApply = 0;
            foreach (var x in party.OrderBy(x => x.Date).ThenBy(x => x.Number))
            {
                // Zero amounts fall to the else branch and add nothing; a positive amount opens a
                // new debit that credits can later reduce.
                if (x.Amount > 0) debits.Add((x.Date, x.Amount));
                else creditsToApply += -x.Amount;
            }
            // Credits are pooled per party and spent on debits in date-then-number order, so a
            // payment can clear a charge dated after it.
            for (int i = 0; i < debits.Count && creditsToApply > 0; i++)
            {
                var applied = Math.Min(debits[i].Remaining, creditsToApply);
                debits[i] = (debits[i].Date, debits[i].Remaining - applied);
                creditsToApply -= applied;
            }

            decimal current = 0, d30 = 0, d60 = 0, d90 = 0, older = 0;
            foreach (var (date, remaining) in debits.Where(o => o.Remaining != 0))
            {
                // Day count is inclusive at each upper edge: 30 days is Current, 31 goes to
                // Days30, 121 goes to Older.
                var days = asOf.DayNumber - date.DayNumber;
                if (days <= 30) current += remaining;
                else if (days <= 60) d30 += remaining;
                else if (days <= 90) d60 += remaining;
                else if (days <= 120) d90 += remaining;
                else older += remaining;
            }
            // credits in excess of all open debits (a negative open balance)
            if (creditsToApply > 0) current -= creditsToApply;

            // Parties whose charges and credits cancel exactly produce no row.
            if (current != 0 || d30 != 0 || d60 != 0 || d90 != 0 || older != 0)
                rows.Add(new AgingRow(party.Key, current, d30, d60, d90, older));
        }
        return new AgingReport(accountCode, asOf, rows);
    }
}
