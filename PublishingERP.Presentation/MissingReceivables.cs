/*
 * Defines the period reports built on ReportViewModel, which all follow one pattern. The
 * constructor calls Start with an initial number text. BuildColumns declares the column keys and
 * cell kinds. Build fetches rows for From..To from TradeReports or the sales service, projects
 * each row into an object array, and formats a localized summary from the totals. Each row array
 * must keep the order of its column list, because cells are matched to columns by position. Share
 * supplies the values for Percent columns.
 */
using System.Collections.Generic;
using System.Linq;
using PublishingERP.Application;

namespace PublishingERP.Presentation;

/// <summary>Daily summary: the operating document count per day, the day's settlements and the treasury balances.</summary>
public sealed class DailySummaryViewModel : ReportViewModel
{
    public DailySummaryViewModel(ErpSession s) : base(s, "DailySummary")
    {
        // Both period bounds are set to today before Start runs, so the initial period is a single
        // day.
        FromText = ToText = Display.Date(s.Today);
        Start("");
    }

    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Rep.Col.Line", ReportCell.Text, 0, 3.4f),
        Col("Rep.Col.Documents", ReportCell.Count, 110, 1.1f),
        Col("Rep.Col.Net", ReportCell.Money, 150, 1.5f),
        Col("Rep.Col.Tax", ReportCell.Money, 140, 1.4f),
        Col("Rep.Col.TotalAmount", ReportCell.Money, 160, 1.6f)
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        var summary = TradeReports.Summary(S.Kernel.Documents, From, To);
        // Each document type becomes a localized label through the key "Rep.Day." plus its code,
        // so type RCV is looked up as "Rep.Day.RCV".
        var rows = summary.Select(r => new object?[] { Texts.Get("Rep.Day." + r.TypeCode), r.Count, r.Net, r.Tax, r.Total })
            .ToList();

        // Balances are taken as of To in the session currency. Codes are keyed case-insensitively,
        // so treasury codes match chart codes regardless of case. Two chart codes that differ only
        // in case would make ToDictionary throw.
        var balances = S.Queries.ChartWithBalances(S.Currency.Code, To)
            .ToDictionary(a => a.Code, a => a.Net, System.StringComparer.OrdinalIgnoreCase);
        decimal treasury = 0m;
        foreach (var account in S.Vouchers.TreasuryAccounts())
        {
            // A treasury account missing from the chart gets the decimal default of 0 here, so it
            // still adds a zero row.
            var balance = balances.GetValueOrDefault(account.Code);
            treasury += balance;
            // Balance rows leave the count, net and tax cells null and fill only the total column.
            rows.Add(new object?[] { Texts.Format("Rep.Day.Balance", Names.Of(account)), null, null, null, balance });
        }
        // Single requires the summary to contain exactly one RCV row and one PAY row. A missing or
        // duplicated type throws instead of yielding zero.
        decimal total(string type) => summary.Single(r => r.TypeCode == type).Total;
        return (rows, Texts.Format("Rep.Sum.Daily", Money(total("RCV")), Money(total("PAY")), Money(treasury)));
    }
}

/// <summary>Sales by customer.</summary>
public sealed class SalesByCustomerViewModel : ReportViewModel
{
    public SalesByCustomerViewModel(ErpSession s) : base(s, "SalesByCustomer")
    {
        Start("");
    }

    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Card.Code", ReportCell.Code, 110, 1.2f),
        Col("Col.Customer", ReportCell.Text, 0, 3f),
        Col("Rep.Col.Invoices", ReportCell.Count, 85, 1f),
        Col("Col.Quantity", ReportCell.Quantity, 90, 1f),
        Col("Rep.Col.Sales", ReportCell.Money, 135, 1.4f),
        Col("Rep.Col.Returns", ReportCell.Money, 125, 1.3f),
        Col("Rep.Col.Net", ReportCell.Money, 135, 1.4f),
        Col("Rep.Col.Share", ReportCell.Percent, 80, 0.9f)
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        var rows = TradeReports.ByPartner(S.Kernel.Documents, From, To);
        // The overall net is the denominator for every customer's share, so the shares add up
        // against this single total.
        var total = rows.Sum(r => r.Net);
        return (rows.Select(r => new object?[]
                {
                    r.PartnerId, PartnerName(r.PartnerId), r.Invoices, r.Quantity,
                    r.Sales, r.Returns, r.Net, Share(r.Net, total)
                }).ToList(),
            Texts.Format("Rep.Sum.SalesByCustomer", rows.Count, Money(rows.Sum(r => r.Sales)),
                Money(rows.Sum(r => r.Returns)), Money(total)));
    }
}

/// <summary>Monthly sales.</summary>
public sealed class SalesByMonthViewModel : ReportViewModel
{
    public SalesByMonthViewModel(ErpSession s) : base(s, "SalesByMonth")
    {
        Start("");
    }

    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Rep.Col.Month", ReportCell.Code, 110, 1.2f),
        Col("Rep.Col.Invoices", ReportCell.Count, 100, 1f),
        Col("Col.Quantity", ReportCell.Quantity, 110, 1.1f),
        Col("Rep.Col.Direct", ReportCell.Money, 0, 1.5f),
        Col("Rep.Col.Distributors", ReportCell.Money, 170, 1.5f),
        Col("Rep.Col.Returns", ReportCell.Money, 150, 1.4f),
        Col("Rep.Col.Net", ReportCell.Money, 170, 1.5f)
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        var rows = TradeReports.ByMonth(S.Kernel.Documents, From, To);
        // Picks the month with the highest net. OrderByDescending is stable, so on a tie the month
        // listed first wins. With no rows, best is null and the summary shows a dash.
        var best = rows.OrderByDescending(r => r.Net).FirstOrDefault();
        // The month label pads the year to four digits and the month to two, so month 3 reads as
        // "/03".
        return (rows.Select(r => new object?[]
                {
                    $"{r.Year:0000}/{r.Month:00}", r.Invoices, r.Quantity, r.Direct, r.Distributors, r.Returns, r.Net
                }).ToList(),
            Texts.Format("Rep.Sum.SalesByMonth", rows.Count, Money(rows.Sum(r => r.Net)),
                best == null ? "—" : Display.Isolate($"{best.Year:0000}/{best.Month:00}")));
    }
}

/// <summary>Best-selling titles.</summary>
public sealed class TopTitlesViewModel : ReportViewModel
{
    public TopTitlesViewModel(ErpSession s) : base(s, "TopTitles")
    {
        Start("10");
    }

    public override bool HasPeriod => true;

    public override string? NumberLabel => Texts.Get("Rep.TopCount");

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Rep.Col.Rank", ReportCell.Count, 60, 0.6f),
        Col("Card.Code", ReportCell.Code, 130, 1.4f),
        Col("Rep.Col.Book", ReportCell.Text, 0, 3f),
        Col("Rep.Col.DirectQuantity", ReportCell.Quantity, 115, 1.2f),
        Col("Rep.Col.DistributorQuantity", ReportCell.Quantity, 125, 1.3f),
        Col("Rep.Col.TotalQuantity", ReportCell.Quantity, 100, 1.1f),
        Col("Rep.Col.Net", ReportCell.Money, 140, 1.5f),
        Col("Rep.Col.Share", ReportCell.Percent, 80, 0.9f)
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        // Number(1) sets how many titles to show; Start seeds it with "10".
        var count = Number(1);
        var all = S.Sales.SalesByItem(From, To);
        // The total is summed over all titles before Take, so each share is a share of the whole
        // period's revenue, not just the revenue of the rows shown.
        var total = all.Sum(r => r.NetRevenue);
        // Take keeps the first count rows in the order SalesByItem returns them; a count larger
        // than the list simply returns every row.
        var rows = all.Take(count).ToList();
        // The rank is the position in the taken list plus one, and the total quantity is direct
        // plus consignment for that title.
        return (rows.Select((r, i) => new object?[]
                {
                    i + 1, r.ItemId, ItemName(r.ItemId), r.DirectQuantity, r.ConsignmentQuantity,
                    r.DirectQuantity + r.ConsignmentQuantity, r.NetRevenue, Share(r.NetRevenue, total)
                }).ToList(),
            Texts.Format("Rep.Sum.TopTitles", rows.Count, all.Count, Money(rows.Sum(r => r.NetRevenue)),
                Money(total)));
    }
}

/// <summary>Sales returns.</summary>
public sealed class SalesReturnsViewModel : ReportViewModel
{
    public SalesReturnsViewModel(ErpSession s) : base(s, "SalesReturns")
    {
        Start("");
    }

    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Col.Date", ReportCell.Date, 100, 1.2f),
        Col("Col.Document", ReportCell.Code, 150, 1.8f),
        Col("Col.Customer", ReportCell.Text, 0, 2.6f),
        Col("Rep.Col.Invoice", ReportCell.Code, 150, 1.8f),
        Col("Col.Quantity", ReportCell.Quantity, 90, 1f),
        Col("Rep.Col.Net", ReportCell.Money, 125, 1.3f),
        Col("Rep.Col.Tax", ReportCell.Money, 110, 1.2f),
        Col("Rep.Col.TotalAmount", ReportCell.Money, 130, 1.4f)
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        var rows = TradeReports.Returns(S.Kernel.Documents, From, To);
        var net = rows.Sum(r => r.Net);
        // The returns ratio compares the net of all returns with the period's gross sales. Share
        // can yield null, and the summary then shows a dash.
        var ratio = Share(net, TradeReports.GrossSales(S.Kernel.Documents, From, To));
        // The ratio is formatted with one optional decimal in the invariant culture, so the
        // decimal separator does not change with the user's culture.
        return (rows.Select(r => new object?[]
                {
                    r.Date, r.Number, PartnerName(r.PartnerId ?? ""), r.InvoiceNumber, r.Quantity,
                    r.Net, r.Tax, r.Total
                }).ToList(),
            Texts.Format("Rep.Sum.SalesReturns", rows.Count, Money(net), ratio?.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) ?? "—"));
    }
}

/// <summary>Discounts given.</summary>
public sealed class DiscountsGivenViewModel : ReportViewModel
{
    public DiscountsGivenViewModel(ErpSession s) : base(s, "DiscountsGiven")
    {
        Start("");
    }

    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Col.Customer", ReportCell.Text, 240, 2.4f),
        Col("Rep.Col.Book", ReportCell.Text, 0, 3f),
        Col("Col.Quantity", ReportCell.Quantity, 95, 1f),
        Col("Rep.Col.Gross", ReportCell.Money, 150, 1.5f),
        Col("Rep.Col.Discount", ReportCell.Money, 130, 1.4f),
        Col("Rep.Col.DiscountShare", ReportCell.Percent, 100, 1f)
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        var rows = TradeReports.Discounts(S.Kernel.Documents, From, To);
        // Gross and discount totals cover all rows and appear only in the summary.
        var gross = rows.Sum(r => r.Gross);
        var discount = rows.Sum(r => r.Discount);
        // Each row's discount share is measured against that row's own gross, not against the
        // report total.
        return (rows.Select(r => new object?[]
                {
                    PartnerName(r.PartnerId), ItemName(r.ItemId), r.Quantity, r.Gross, r.Discount,
                    Share(r.Discount, r.Gross)
                }).ToList(),
            Texts.Format("Rep.Sum.Discounts", rows.Count, Money(discount), Money(gross)));
    }
}

/// <summary>Purchases by supplier.</summary>
public sealed class PurchasesBySupplierViewModel : ReportViewModel
{
    public PurchasesBySupplierViewModel(ErpSession s) : base(s, "PurchasesBySupplier")
    {
        Start("");
    }

    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Card.Code", ReportCell.Code, 110, 1.2f),
        Col("Rep.Col.Supplier", ReportCell.Text, 0, 2.8f),
        Col("Rep.Col.Purchases", ReportCell.Money, 125, 1.3f),
        Col("Rep.Col.Returns", ReportCell.Money, 115, 1.2f),
        Col("Rep.Col.Printing", ReportCell.Money, 125, 1.3f),
        Col("Rep.Col.Services", ReportCell.Money, 120, 1.2f),
        Col("Rep.Col.Expenses", ReportCell.Money, 120, 1.2f),
        Col("Rep.Col.Net", ReportCell.Money, 135, 1.4f)
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        var rows = TradeReports.BySupplier(S.Kernel.Documents, From, To);
        // Suppliers are keyed by code and named through PartyName, while the customer reports name
        // partners by id through PartnerName.
        return (rows.Select(r => new object?[]
                {
                    r.SupplierCode, PartyName(r.SupplierCode), r.Purchases, r.Returns, r.Printing,
                    r.Services, r.Expenses, r.Net
                }).ToList(),
            Texts.Format("Rep.Sum.BySupplier", rows.Count, Money(rows.Sum(r => r.Net))));
    }
}

/// <summary>Expenses by category.</summary>
public sealed class ExpensesByCategoryViewModel : ReportViewModel
{
    public ExpensesByCategoryViewModel(ErpSession s) : base(s, "ExpensesByCategory")
    {
        Start("");
    }

    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Card.Code", ReportCell.Code, 120, 1.2f),
        Col("Rep.Col.ExpenseLine", ReportCell.Text, 0, 3.4f),
        Col("Rep.Col.Invoices", ReportCell.Count, 110, 1.1f),
        Col("Col.Amount", ReportCell.Money, 170, 1.6f),
        Col("Rep.Col.Share", ReportCell.Percent, 100, 1f)
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        var rows = TradeReports.ExpensesByAccount(S.Kernel.Documents, From, To);
        // The summed amount is both the summary figure and the denominator for each category's
        // share.
        var total = rows.Sum(r => r.Amount);
        return (rows.Select(r => new object?[]
                {
                    r.AccountCode, AccountName(r.AccountCode), r.Invoices, r.Amount, Share(r.Amount, total)
                }).ToList(),
            Texts.Format("Rep.Sum.Expenses", rows.Count, Money(total)));
    }
}
