#nullable enable
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>The cash flow statement, built directly from the journal. A payment lands under the topic of
/// whatever it settles: customers, distributors, cheques, suppliers, printers, authors, taxes — and anything else
/// falls to cash sales, purchases, expenses and other liabilities, or into equity. Only the treasury accounts
/// mapped as cash or bank count as cash; cheques received and cheques issued are tracked in their own balances.
/// Entries in any currency other than the requested one are left out.
/// </summary>
public sealed record CashFlowReport(
    IReadOnlyList<CashFlowLine> Operating,
    IReadOnlyList<CashFlowLine> Financing,
    decimal Transfers,
    decimal OpeningCash,
    decimal ClosingCash,
    decimal OpeningChecksIn,
    decimal ClosingChecksIn,
    decimal OpeningChecksOut,
    decimal ClosingChecksOut)
{
    public decimal OperatingNet => Operating.Sum(l => l.Net);
    public decimal FinancingNet => Financing.Sum(l => l.Net);
    public decimal NetChange => OperatingNet + FinancingNet;
    /// <summary>
    /// This holds when every counted entry falls inside the range; a date range with no start makes
    /// the opening cash zero.
    /// </summary>
    public bool Reconciles => OpeningCash + NetChange == ClosingCash;
}

public static class CashFlowReports
{
    public const string Customers = "Customers", Distributors = "Distributors", CashSales = "CashSales",
        Checks = "Checks", Suppliers = "Suppliers", Printers = "Printers", Authors = "Authors", Expenses = "Expenses",
        Taxes = "Taxes", Purchases = "Purchases", OtherLiabilities = "OtherLiabilities", Equity = "Equity";

    public static IReadOnlyList<string> OperatingOrder { get; } =
        [Customers, Distributors, CashSales, Checks, Suppliers, Printers, Authors, Purchases, Expenses, Taxes, OtherLiabilities];

    static bool Same(string? a, string? b) => a is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public static CashFlowReport Build(Ledger ledger, ChartOfAccounts chart, AccountMapping mapping,
        PartyRegistry parties, IReadOnlyList<Account> treasury, string currency,
        DateOnly? from = null, DateOnly? to = null)
    {
        string? Mapped(string role) => mapping.IsMapped(role) ? mapping.Resolve(role) : null;

        // The treasury accounts behind the given roles: the mapped accounts themselves, plus every treasury
        // account that shares a parent with one of them.
        HashSet<string> TreasuryAccounts(params string[] roles)
        {
            // Unmapped roles drop out here, so a chart with no cheque accounts mapped yields empty
            // cheque sets rather than failing.
            var anchors = roles.Select(Mapped).OfType<string>().Select(chart.Get).ToList();
            var parents = anchors.Select(a => a.ParentCode).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase);
            return treasury.Where(a => anchors.Any(x => Same(x.Code, a.Code))
                    || (a.ParentCode is not null && parents.Contains(a.ParentCode)))
                .Select(a => a.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        var cash = TreasuryAccounts("Cash", "Bank");
        var checksIn = TreasuryAccounts("Notes.Receivable");
        var checksOut = TreasuryAccounts("Notes.Payable");
        // A treasury account sharing a parent with cash or bank counts only as cash, which keeps
        // the cheque balances from double counting it.
        checksIn.ExceptWith(cash);
        checksOut.ExceptWith(cash);
        string? receivable = Mapped("AR.Trade"), payableDistributor = Mapped("AP.Distributor"), payable = Mapped("AP.Trade"),
            royalty = Mapped("Liability.Royalty"), taxOutput = Mapped("Tax.Output"), taxInput = Mapped("Tax.Input");

        var flows = new Dictionary<string, (decimal In, decimal Out)>();
        decimal transfers = 0, openingCash = 0, closingCash = 0, openingChecksIn = 0, closingChecksIn = 0,
            openingChecksOut = 0, closingChecksOut = 0;

        foreach (var entry in ledger.Entries.Where(e => string.Equals(e.Currency, currency, StringComparison.OrdinalIgnoreCase)))
        {
            if (to is not null && entry.Date > to) continue;
            var cashLegs = entry.Lines.Where(l => cash.Contains(l.AccountCode)).ToList();
            var movement = cashLegs.Sum(l => l.Signed);
            decimal BoxMove(HashSet<string> box) => entry.Lines.Where(l => box.Contains(l.AccountCode)).Sum(l => l.Signed);
            var inMove = BoxMove(checksIn);
            var outMove = BoxMove(checksOut);
            // The closing balances accumulate every entry up to the end date, including those
            // before the start date. Cheques issued are negated so a rising liability reads as a
            // positive balance.
            closingCash += movement; closingChecksIn += inMove; closingChecksOut += -outMove;
            // Entries before the start date only move the opening balances; they never reach the
            // flows, the transfers or the topics.
            if (from is not null && entry.Date < from)
            {
                openingCash += movement;
                openingChecksIn += inMove;
                openingChecksOut += -outMove;
                continue;
            }
            if (cashLegs.Count == 0) continue;
            // Cash legs that sum to zero mean money moved only between our own cash and bank
            // accounts, so nothing enters the flows. Counting debit legs only records each
            // transfer once, e.g. 500 moved from cash to bank adds 500, not 1000.
            if (movement == 0)
            {
                // Between our own cash and bank accounts: a deposit or a withdrawal.
                transfers += cashLegs.Where(l => l.Side == Side.Debit).Sum(l => l.Amount.Amount);
                continue;
            }

            // The counter-legs are all the entry's non-cash lines. A tax leg follows the topic of the largest
            // non-tax leg, so a bill that also withholds tax at source shows wholly under the party it settles.
            var counters = entry.Lines.Where(l => !cash.Contains(l.AccountCode)).ToList();
            bool IsTax(JournalLine l) => Same(taxOutput, l.AccountCode) || Same(taxInput, l.AccountCode);
            string KeyFor(JournalLine l)
            {
                var party = l.PartyCode is { } code ? parties.Find(code) : null;
                var roles = party?.Roles ?? PartyRoles.None;
                if (Same(receivable, l.AccountCode))
                    return roles.HasFlag(PartyRoles.Distributor) ? Distributors : Customers;
                if (Same(payableDistributor, l.AccountCode)) return Distributors;
                if (Same(payable, l.AccountCode))
                    return roles.HasFlag(PartyRoles.Printer) ? Printers : Suppliers;
                if (Same(royalty, l.AccountCode)) return Authors;
                if (IsTax(l)) return Taxes;
                // This test comes after the party and tax accounts, so a mapped receivable or
                // payable is never filed under cheques even if it also sits in a cheque set.
                if (checksIn.Contains(l.AccountCode) || checksOut.Contains(l.AccountCode)) return Checks;
                // An account missing from the chart has a null type and falls to Purchases, like
                // any type not listed.
                return chart.Find(l.AccountCode)?.Type switch
                {
                    AccountType.Revenue => CashSales,
                    AccountType.Expense => Expenses,
                    AccountType.Equity => Equity,
                    AccountType.Liability => OtherLiabilities,
                    _ => Purchases
                };
            }

            // A counter-leg's negated signed amount equals the cash it brought in, so a positive
            // value is an inflow and a negative one an outflow.
            decimal Signed(JournalLine l) => -l.Signed;
            // The topic comes from the largest non-tax counter-leg by amount. It stays null when
            // every counter-leg is tax, and then tax legs keep their own topic of Taxes.
            var pick = counters.Where(l => !IsTax(l)).OrderByDescending(l => l.Amount.Amount).Select(KeyFor).FirstOrDefault();
            string Named(JournalLine l) => IsTax(l) && pick is not null ? pick : KeyFor(l);
            foreach (var leg in counters)
            {
                var key = Named(leg);
                var signed = Signed(leg);
                var current = flows.GetValueOrDefault(key);
                // Outflows are stored as positive amounts, so both In and Out only ever grow.
                flows[key] = signed > 0 ? (current.In + signed, current.Out) : (current.In, current.Out - signed);
            }
        }

        // Operating lines follow OperatingOrder, and topics with no movement are left out. Equity
        // is absent from that order, so it appears only under financing.
        var operating = OperatingOrder.Where(flows.ContainsKey).Select(k => new CashFlowLine(k, flows[k].In, flows[k].Out)).ToList();
        var financing = flows.TryGetValue(Equity, out var eq) ? [new CashFlowLine(Equity, eq.In, eq.Out)] : Array.Empty<CashFlowLine>();
        return new CashFlowReport(operating, financing, transfers, openingCash, closingCash,
            openingChecksIn, closingChecksIn, openingChecksOut, closingChecksOut);
    }
}
