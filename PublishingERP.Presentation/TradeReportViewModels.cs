/*
 * Builds five trade reports. Each one turns session data into rows of cells plus a formatted
 * summary string, by overriding BuildColumns and Build of a shared report base. Every row array
 * lists its cells in the same order as the columns declared for that report. Printer invoices come
 * from a period-filtered document query. Party balances and idle customers pair party cards with
 * session-currency balances. Author dues are summed directly from ledger lines on the mapped
 * royalty liability account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

// كشوف التجارة على المستندات — فواتير المطابع ثم كشوف أرصدة العملاء
// فالموردين (حسب دور الطرف) ثم العملاء الخاملون ومستحقّات المؤلّفين.

public sealed class PrinterInvoicesViewModel : ReportViewModel
{
    public PrinterInvoicesViewModel(ErpSession s)
        : base(s, "PrinterInvoices") => Start();

    /// <summary>
    /// Marks the report as period-bound; Build passes From and To to the invoice query.
    /// </summary>
    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Col.Date", ReportCell.Date, width: 100, weight: 1.2f),
        Col("Col.Document", ReportCell.Code, width: 150, weight: 1.8f),
        Col("Rep.Col.Printer", ReportCell.Text, width: 180, weight: 2f),
        Col("Rep.Col.Edition", ReportCell.Text, weight: 2.6f),
        Col("Rep.Col.Received", ReportCell.Quantity, width: 90, weight: 1f),
        Col("Rep.Col.Net", ReportCell.Money, width: 125, weight: 1.3f),
        Col("Rep.Col.Tax", ReportCell.Money, width: 110, weight: 1.2f),
        Col("Rep.Col.TotalAmount", ReportCell.Money, width: 130, weight: 1.4f),
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        var invoices = TradeReports.PrinterInvoices(S.Kernel.Documents, From, To);
        // Each row holds eight cells in column order, with codes replaced by party and edition
        // names. The summary reports the invoice count, total received quantity and total net.
        return (invoices.Select(r => new object?[]
        {
            r.Date, r.Number, PartyName(r.PrinterCode), EditionName(r.EditionId),
            r.Quantity, r.Net, r.Tax, r.Total,
        }).ToList(),
            Texts.Format("Rep.Sum.PrinterInvoices", invoices.Count,
                Display.Isolate(Display.AsQuantity(invoices.Sum(r => r.Quantity))),
                Money(invoices.Sum(r => r.Net))));
    }
}

// الكشفان متماثلان: كل طرف بالدور المطلوب له رصيد، مدينًا أو دائنًا
public abstract class PartyBalancesViewModel : ReportViewModel
{
    /// <summary>
    /// Role mask: a party qualifies when it shares at least one flag with it, not all of them.
    /// </summary>
    private readonly PartyRoles _roles;
    private readonly string _summary;

    protected PartyBalancesViewModel(ErpSession s, string id, PartyRoles roles, string summaryKey)
        : base(s, id) { _roles = roles; _summary = summaryKey; }

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Card.Code", ReportCell.Code, width: 120, weight: 1.3f),
        Col("Card.Name", ReportCell.Text, weight: 3.4f),
        Col("Rep.Col.Phone", ReportCell.Code, width: 170, weight: 1.8f),
        Col("Col.Debit", ReportCell.Money, width: 160, weight: 1.6f),
        Col("Col.Credit", ReportCell.Money, width: 160, weight: 1.6f),
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        // Balances are keyed by party code in the session currency. A party with no entry defaults
        // to 0 and is then dropped by the non-zero filter.
        var bal = S.Queries.PartyBalances(S.Currency.Code);
        // Sorting uses absolute size, so a balance of -500 comes before one of 300. Ties are
        // broken by ordinal code order.
        var parties = S.Kernel.Parties.All
            .Where(p => (p.Roles & _roles) != PartyRoles.None)
            .Select(p => (P: p, B: bal.GetValueOrDefault(p.Code)))
            .Where(x => x.B != 0)
            .OrderByDescending(x => Math.Abs(x.B)).ThenBy(x => x.P.Code, StringComparer.Ordinal)
            .ToList();
        // A positive balance fills the Debit cell and a negative one is negated into Credit,
        // leaving the other cell null; for example, -250 shows 250 under Credit. The summary
        // totals each side separately, both as positive amounts.
        return (parties.Select(x => new object?[]
        {
            x.P.Code, Names.Of(x.P), x.P.Phone,
            x.B > 0 ? (decimal?)x.B : null, x.B < 0 ? (decimal?)-x.B : null,
        }).ToList(),
            Texts.Format(_summary, parties.Count,
                Money(parties.Where(x => x.B > 0).Sum(x => x.B)),
                Money(-parties.Where(x => x.B < 0).Sum(x => x.B))));
    }
}

public sealed class CustomerBalancesViewModel : PartyBalancesViewModel
{
    /// <summary>
    /// Distributors are counted as customers here, so their balances appear in this report.
    /// </summary>
    public CustomerBalancesViewModel(ErpSession s)
        : base(s, "CustomerBalances", PartyRoles.Customer | PartyRoles.Distributor,
               "Rep.Sum.CustomerBalances") => Start();
}

public sealed class SupplierBalancesViewModel : PartyBalancesViewModel
{
    public SupplierBalancesViewModel(ErpSession s)
        : base(s, "SupplierBalances", PartyRoles.Printer | PartyRoles.Author | PartyRoles.Supplier,
               "Rep.Sum.SupplierBalances") => Start();
}

public sealed class IdleCustomersViewModel : ReportViewModel
{
    /// <summary>
    /// The idle threshold starts at 90 days.
    /// </summary>
    public IdleCustomersViewModel(ErpSession s) : base(s, "IdleCustomers") => Start(number: "90");

    public override string NumberLabel => Texts.Get("Rep.Days.NoPurchase");

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Card.Code", ReportCell.Code, width: 120, weight: 1.3f),
        Col("Col.Customer", ReportCell.Text, weight: 3.2f),
        Col("Rep.Col.Phone", ReportCell.Code, width: 170, weight: 1.8f),
        Col("Rep.Col.LastInvoice", ReportCell.Date, width: 120, weight: 1.3f),
        Col("Rep.Col.IdleDaysCustomer", ReportCell.Count, width: 130, weight: 1.3f),
        Col("Rep.Col.Balance", ReportCell.Money, width: 150, weight: 1.5f),
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        var days = Number(1);
        // Maps each partner to the date of its latest posted SINV document. Keys ignore case, so
        // party codes match regardless of letter case.
        var last = S.Kernel.Documents.All
            .Where(d => d.Status == DocumentStatus.Posted && d.Type.Code == "SINV" && d.PartnerId != null)
            .GroupBy(d => d.PartnerId!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Max(d => d.Date), StringComparer.OrdinalIgnoreCase);
        var bal = S.Queries.PartyBalances(S.Currency.Code);
        var today = S.Today;
        // Customers with no posted SINV are excluded, not treated as idle. Days is the
        // calendar-day gap from today, and the comparison is inclusive: with a threshold of 90, a
        // gap of exactly 90 is listed.
        var idle = S.Kernel.Parties.All
            .Where(p => p.Roles.HasFlag(PartyRoles.Customer) && last.ContainsKey(p.Code))
            .Select(p => (P: p, Last: last[p.Code], Days: today.DayNumber - last[p.Code].DayNumber))
            .Where(x => x.Days >= days)
            .OrderByDescending(x => x.Days).ThenBy(x => x.P.Code, StringComparer.Ordinal)
            .ToList();
        return (idle.Select(x => new object?[]
        {
            x.P.Code, Names.Of(x.P), x.P.Phone, x.Last, x.Days,
            bal.GetValueOrDefault(x.P.Code),
        }).ToList(),
            Texts.Format("Rep.Sum.IdleCustomers", idle.Count,
                Money(idle.Sum(x => bal.GetValueOrDefault(x.P.Code)))));
    }
}

// مستحقّات المؤلّفين — لكل طرف على حساب الحقوق: المستحَقّ بالرصيد الدائن،
// والمدفوع بالرصيد المدين، والباقي الفرق بينهما.
public sealed class AuthorDuesViewModel : ReportViewModel
{
    public AuthorDuesViewModel(ErpSession s) : base(s, "AuthorDues") => Start();

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Card.Code", ReportCell.Code, width: 120, weight: 1.3f),
        Col("Rep.Col.Author", ReportCell.Text, weight: 3.4f),
        Col("Rep.Col.Accrued", ReportCell.Money, width: 170, weight: 1.6f),
        Col("Rep.Col.Paid", ReportCell.Money, width: 170, weight: 1.6f),
        Col("Rep.Col.Due", ReportCell.Money, width: 170, weight: 1.6f),
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        // Fails with a DomainException when the royalty liability account is unmapped, instead of
        // showing an empty report.
        if (!S.Kernel.Mapping.IsMapped("Liability.Royalty"))
            throw new DomainException(Texts.Get("Pub.Advance.NoAccount"));
        var account = S.Kernel.Mapping.Resolve("Liability.Royalty");
        // قيود عملة الجلسة وحدها
        var byParty = new Dictionary<string, (decimal Credit, decimal Debit)>(StringComparer.OrdinalIgnoreCase);
        // Only ledger lines that carry a party code and post to the resolved royalty account are
        // counted.
        foreach (var e in S.Kernel.Ledger.Entries
                     .Where(e => string.Equals(e.Currency, S.Currency.Code, StringComparison.OrdinalIgnoreCase)))
            foreach (var l in e.Lines.Where(l => l.PartyCode != null
                     && string.Equals(l.AccountCode, account, StringComparison.OrdinalIgnoreCase)))
            {
                // A party seen for the first time starts at (0, 0). Credit lines add to the
                // accrued total, and every other side adds to paid.
                var (c, d) = byParty.GetValueOrDefault(l.PartyCode!);
                byParty[l.PartyCode!] = l.Side == Side.Credit
                    ? (c + l.Amount.Amount, d) : (c, d + l.Amount.Amount);
            }
        // Due is Credit minus Debit; for example, 1000 accrued and 400 paid gives 600 due. Rows
        // sort by due, largest first, so overpaid parties with a negative due come last.
        var rows = byParty.Where(t => t.Value.Credit != 0 || t.Value.Debit != 0)
            .OrderByDescending(t => t.Value.Credit - t.Value.Debit)
            .ThenBy(t => t.Key, StringComparer.Ordinal).ToList();
        // The summary totals accrued, paid and due across all listed parties.
        return (rows.Select(t => new object?[]
        {
            t.Key, PartyName(t.Key), t.Value.Credit, t.Value.Debit, t.Value.Credit - t.Value.Debit,
        }).ToList(),
            Texts.Format("Rep.Sum.AuthorDues", rows.Count,
                Money(rows.Sum(t => t.Value.Credit)), Money(rows.Sum(t => t.Value.Debit)),
                Money(rows.Sum(t => t.Value.Credit - t.Value.Debit))));
    }
}
