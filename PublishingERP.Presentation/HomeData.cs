/*
 * Builds the figures for a home dashboard from an ErpSession: period sales against the prior
 * period, a monthly direct/distributor series, balances per mapped account role, receivable
 * overdue and aging figures, recent invoices with a payment state, and best-selling books.
 * Dashboard gets its periods from Range, its invoice list from Invoices and each top seller from
 * Book. Invoices and the receivable figures need ReceivableAccount, so with "AR.Trade" unmapped
 * they show nothing open and no aging.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

public sealed record HomeMonth(int Year, int Month, decimal Direct, decimal Distributors);

public sealed record HomeDashboard(decimal Sales, decimal? SalesChange, decimal Cash, decimal Bank,
    decimal Receivables, decimal Overdue, decimal Stock, decimal Consignment, IReadOnlyList<HomeMonth> Months,
    AgingReport? Aging, IReadOnlyList<HomeInvoice> Latest, IReadOnlyList<HomeBook> TopBooks,
    bool Balanced, string BalanceText);

public static class HomeData
{
    /// <summary>
    /// Checks IsMapped first and yields null instead of calling Resolve on an unmapped role.
    /// </summary>
    public static string? ReceivableAccount(ErpSession s)
        => s.Kernel.Mapping.IsMapped("AR.Trade") ? s.Kernel.Mapping.Resolve("AR.Trade") : null;

    public static IReadOnlyList<HomeInvoice> Invoices(ErpSession s, DateOnly today)
    {
        // Keyed by document number and summed, because one document can leave several open items
        // on the account.
        var open = new Dictionary<string, decimal>(StringComparer.Ordinal);
        var ar = ReceivableAccount(s);
        if (ar is not null)
            foreach (var item in OpenItems.Of(s.Kernel.Ledger, s.Kernel.Documents, ar, s.Currency.Code, forCustomer: true))
            {
                // Open items without a document number cannot be matched to an invoice, so they
                // are skipped.
                if (item.DocumentNumber is not { } k) continue;
                open[k] = open.GetValueOrDefault(k) + item.Open;
            }

        return s.Sales.Invoices(s.Kernel.Ledger).Select(r =>
        {
            var isCredit = r.Payment == SalePayment.Credit;
            var doc = s.Kernel.Documents.Find(r.DocumentId);
            // Credit sales fall due on the document's ValidUntil, or on the invoice date if there
            // is none. Cash sales get no due date.
            var due = isCredit ? doc?.ValidUntil ?? r.Date : default(DateOnly?);
            // Clamped to the range 0 to Total. For example, a total of 100 with 130 open gives
            // 100, and -5 open gives 0.
            var openAmount = isCredit ? Math.Max(0m, Math.Min(r.Total, open.GetValueOrDefault(r.Number))) : 0m;
            // Whole days past due, counted only while something is still open. A due date of
            // yesterday gives 1.
            var overdue = openAmount > 0 && due is { } d && d < today ? today.DayNumber - d.DayNumber : 0;
            // Order matters here. Paid wins over everything, Overdue over Partial, and Credit
            // means unpaid and not yet due.
            var state = openAmount <= 0 ? InvoiceState.Paid : overdue > 0 ? InvoiceState.Overdue
                : openAmount < r.Total ? InvoiceState.Partial : InvoiceState.Credit;
            var customer = r.CustomerCode is null ? Texts.Get("Sale.CashCustomer")
                : s.Kernel.Parties.Find(r.CustomerCode) is { } p ? Names.Of(p) : r.CustomerCode;
            return new HomeInvoice(r.DocumentId, r.Number, r.Date, due, r.CustomerCode, customer, r.Total, openAmount,
                state, overdue, isCredit);
        }).ToList();
    }

    public static (DateOnly From, DateOnly To, DateOnly PriorFrom, DateOnly PriorTo) Range(HomePeriod period, DateOnly today)
        => period switch
        {
            HomePeriod.Today => (today, today, today.AddDays(-1), today.AddDays(-1)),
            HomePeriod.Quarter => MonthStart(today, 3),
            HomePeriod.Year => YearStart(today),
            _ => MonthStart(today, 1),
        };

    private static (DateOnly, DateOnly, DateOnly, DateOnly) MonthStart(DateOnly today, int months)
    {
        // Rounds the month down to the start of its block. For a quarter in August, (8-1)/3*3+1 =
        // 7, so the period starts 1 July, and the prior period runs from 1 April to 30 June.
        var current = new DateOnly(today.Year, (today.Month - 1) / months * months + 1, 1);
        return (current, today, current.AddMonths(-months), current.AddDays(-1));
    }

    private static (DateOnly, DateOnly, DateOnly, DateOnly) YearStart(DateOnly today)
    {
        var year = new DateOnly(today.Year, 1, 1);
        return (year, today, year.AddYears(-1), year.AddDays(-1));
    }

    public static HomeDashboard Dashboard(ErpSession s, DateOnly today, HomePeriod period)
    {
        var cur = s.Currency.Code;
        var map = s.Kernel.Mapping;
        decimal Balance(string role) => map.IsMapped(role) ? s.Queries.RoleBalance(map, role, cur) : 0m;
        var (from, to, priorFrom, priorTo) = Range(period, today);
        decimal Net(DateOnly a, DateOnly b) => TradeReports.ByMonth(s.Kernel.Documents, a, b).Sum(r => r.Net);
        var current = Net(from, to);
        var prior = Net(priorFrom, priorTo);

        // For Year the series runs January to the current month. Every other period shows six
        // months ending with the current one.
        var months = period == HomePeriod.Year ? today.Month : 6;
        // With today in March and six months, 1 - 6 moves the start back to 1 October of the
        // previous year.
        var start = new DateOnly(today.Year, today.Month, 1).AddMonths(1 - months);
        var byMonth = TradeReports.ByMonth(s.Kernel.Documents, start, today)
            .ToDictionary(r => (r.Year, r.Month));
        // Months with no sales row are filled with zeros, so the series always has exactly
        // `months` entries.
        var series = Enumerable.Range(0, months).Select(i => start.AddMonths(i)).Select(m => byMonth.TryGetValue((m.Year, m.Month), out var r)
                ? new HomeMonth(m.Year, m.Month, r.Direct, r.Distributors)
                : new HomeMonth(m.Year, m.Month, 0, 0))
            .ToList();

        var ar = ReceivableAccount(s);
        var overdue = ar is null ? 0m
            : OpenItems.Of(s.Kernel.Ledger, s.Kernel.Documents, ar, cur, true).Where(i => i.Due < today).Sum(i => i.Open);
        var aging = ar is null ? null : AgingQueries.Aging(s.Kernel.Ledger, ar, cur, today, true);
        // Keeps the four items with the largest positive quantity. Each book's share is its
        // quantity divided by the top one, so the leader gets 1.
        var items = s.Sales.SalesByItem(from, to).Where(r => r.Quantity > 0).OrderByDescending(r => r.Quantity).Take(4).ToList();
        var top = items.Count == 0 ? 0m : items[0].Quantity;
        var books = items.Select(r => Book(s, r.ItemId, r.Quantity, top == 0 ? 0m : r.Quantity / top)).ToList();

        var tb = s.Queries.TrialBalance(cur);
        // The change is a percentage of the absolute prior figure. With current 150 and prior 100
        // it is 50, and it is null when prior is zero.
        return new HomeDashboard(current, prior == 0 ? null : (current - prior) / Math.Abs(prior) * 100,
            Balance("Cash"), Balance("Bank"), Balance("AR.Trade"), overdue,
            Balance("Inventory.Books"), Balance("Inventory.Consignment"), series, aging,
            Invoices(s, today).Take(4).ToList(), books, tb.IsBalanced,
            tb.IsBalanced ? "" : Texts.Format("TB.Unbalanced", Display.Money(tb.TotalDebit - tb.TotalCredit, s.Currency.Decimals)));
    }

    public static HomeBook Book(ErpSession s, string itemId, decimal quantity = 0, decimal share = 0)
    {
        // A missing item, edition, book or author party only blanks that part: the name falls back
        // to itemId and the author to null.
        var item = s.Kernel.Inventory.FindItem(itemId);
        var edition = item?.EditionId is { } eid ? s.Kernel.Catalog.FindEdition(eid) : null;
        var book = edition is null ? null : s.Kernel.Catalog.FindBook(edition.BookId);
        var authorCode = book?.AuthorPartyCode;
        var author = authorCode is not null && s.Kernel.Parties.Find(authorCode) is { } p ? Names.Of(p) : null;
        return new HomeBook(itemId, item is null ? itemId : Names.Of(item), author, s.Kernel.Covers.Of(itemId)?.Url, quantity, share);
    }
}
