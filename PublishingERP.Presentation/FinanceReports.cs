/*
 * Two period reports built from posted figures. Treasury movement takes per-account opening,
 * debit, credit and closing amounts from the account-movement query. It keeps only treasury
 * accounts, showing debit as cash in and credit as cash out. Receipts and payments groups posted
 * RCV and PAY vouchers by partner and shows a count, totals and a net amount for each. Each
 * summary adds up the rows that are shown.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>Treasury movements: the opening balance, cash in and out, and the
/// closing balance of every treasury account.</summary>
public sealed class TreasuryMovementViewModel : ReportViewModel
{
    public TreasuryMovementViewModel(ErpSession s) : base(s, "TreasuryMovement") => Start();

    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Card.Code", ReportCell.Code, 110, 1.2f),
        Col("Col.Account", ReportCell.Text, 0, 3f),
        Col("Rep.Col.Opening", ReportCell.Money, 160, 1.5f),
        Col("Rep.Col.CashIn", ReportCell.Money, 160, 1.5f),
        Col("Rep.Col.CashOut", ReportCell.Money, 160, 1.5f),
        Col("Rep.Col.Closing", ReportCell.Money, 160, 1.5f),
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        // The lookup is keyed by account code ignoring case, so ToDictionary needs codes that stay
        // distinct under that comparison.
        var moves = S.Queries.AccountMovements(S.Currency.Code, From, To, true).Rows
                     .ToDictionary(r => r.Code, StringComparer.OrdinalIgnoreCase);

        // Treasury accounts with no movement row are skipped rather than shown with zero amounts.
        var treasuries = S.Vouchers.TreasuryAccounts().Where(a => moves.ContainsKey(a.Code))
                          .Select(a => (Account: a, Row: moves[a.Code])).ToList();

        var rows = treasuries.Select(x => new object?[]
        {
            x.Account.Code, Names.Of(x.Account), x.Row.Opening, x.Row.Debit, x.Row.Credit, x.Row.Closing,
        }).ToList();

        // Summary totals cover only the treasury rows listed above.
        return (rows, Texts.Format("Rep.Sum.Treasury",
                                   Money(treasuries.Sum(x => x.Row.Opening)), Money(treasuries.Sum(x => x.Row.Debit)),
                                   Money(treasuries.Sum(x => x.Row.Credit)), Money(treasuries.Sum(x => x.Row.Closing))));
    }
}

/// <summary>Receipts and payments by party, from posted receipt and payment
/// vouchers.</summary>
public sealed class ReceiptsPaymentsViewModel : ReportViewModel
{
    public ReceiptsPaymentsViewModel(ErpSession s) : base(s, "ReceiptsPayments") => Start();

    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Card.Code", ReportCell.Code, 120, 1.2f),
        Col("Rep.Col.Party", ReportCell.Text, 0, 3.2f),
        Col("Rep.Col.Vouchers", ReportCell.Count, 100, 1f),
        Col("Rep.Col.CashReceived", ReportCell.Money, 160, 1.5f),
        Col("Rep.Col.PaidOut", ReportCell.Money, 160, 1.5f),
        Col("Rep.Col.Net", ReportCell.Money, 160, 1.5f),
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        // A null PartnerId is grouped under the empty key and shown with the no-party text. Groups
        // are sorted by gross volume, In plus Out, with the largest first and ties broken by party
        // code. Net is In minus Out, so receipts of 1,000 and payments of 300 give 700.
        var rows = S.Kernel.Documents.All
            .Where(d => d.Status == DocumentStatus.Posted
                        && d.Type.Code is "RCV" or "PAY"
                        && (From is not { } f || d.Date >= f) && (To is not { } t || d.Date <= t))
            .GroupBy(d => d.PartnerId ?? "", StringComparer.OrdinalIgnoreCase)
            .Select(g => (Party: g.Key, Count: g.Count(),
                          In: g.Where(d => d.Type.Code == "RCV").Sum(d => d.Total),
                          Out: g.Where(d => d.Type.Code == "PAY").Sum(d => d.Total)))
            .OrderByDescending(r => r.In + r.Out).ThenBy(r => r.Party, StringComparer.Ordinal)
            .Select(r => new object?[]
            {
                r.Party, r.Party.Length == 0 ? Texts.Get("Rep.NoParty") : PartyName(r.Party), r.Count, r.In, r.Out, r.In - r.Out,
            })
            .ToList();

        // The summary sums cells 3 to 5 of each row, so those cells must hold boxed decimal values
        // for the casts to succeed.
        return (rows, Texts.Format("Rep.Sum.ReceiptsPayments",
                                   rows.Count, Money(rows.Sum(r => (decimal)r[3]!)),
                                   Money(rows.Sum(r => (decimal)r[4]!)), Money(rows.Sum(r => (decimal)r[5]!))));
    }
}
