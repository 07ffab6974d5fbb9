/*
 * Builds the expected-cash report from open trade receivables and payables that fall due no later
 * than today plus the chosen number of days. Build pulls the open items for each mapped role,
 * turns each into a row sorted by due date and then party code, and puts receivables in the
 * collect column and payables in the pay column. The summary totals each side twice, split into
 * overdue and not yet overdue.
 */
using PublishingERP.Application;

namespace PublishingERP.Presentation;

/// <summary>What is <em>expected</em> to come in and go out within the chosen number of days.</summary>
public sealed class ExpectedCashViewModel : ReportViewModel
{
    /// <summary>
    /// The number field starts at "30", so the horizon is 30 days ahead until the user changes it.
    /// </summary>
    public ExpectedCashViewModel(ErpSession s) : base(s, "ExpectedCash") => Start("30");

    public override string NumberLabel => Texts.Get("Rep.Days.Ahead");

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Rep.Col.DueOn", ReportCell.Date, 105, 1.2f), Col("Rep.Col.Status", ReportCell.Text, 150, 1.5f),
        Col("Rep.Col.Party", ReportCell.Text, 0, 2.6f), Col("Col.Document", ReportCell.Code, 150, 1.8f),
        Col("Col.Date", ReportCell.Date, 100, 1.2f),
        Col("Rep.Col.ToCollect", ReportCell.Money, 135, 1.4f), Col("Rep.Col.ToPay", ReportCell.Money, 135, 1.4f),
        Col("Rep.Col.Note", ReportCell.Text, 190, 1.8f),
    ];

    protected override (IReadOnlyList<object[]> Rows, string Summary) Build()
    {
        var ahead = Number(0);
        var today = S.Today;
        // There is only an upper bound, so overdue items stay in the report. With today 1 May and
        // 30 days, anything due by 31 May is taken.
        var horizon = today.AddDays(ahead);
        var items = new List<(OpenItemRow Item, bool Incoming)>();

        void Take(string role, bool debitSide)
        {
            // An unmapped role adds nothing, so Resolve is never reached for it.
            if (!S.Kernel.Mapping.IsMapped(role)) return;
            items.AddRange(OpenItems.Of(S.Kernel.Ledger, S.Kernel.Documents, S.Kernel.Mapping.Resolve(role), S.Currency.Code, debitSide)
                .Where(i => i.Due <= horizon).Select(i => (i, debitSide)));
        }
        // The debit side marks receivables as incoming and the credit side marks payables as
        // outgoing.
        Take("AR.Trade", true);
        Take("AP.Trade", false);

        string DueLabel(DateOnly due)
        {
            var days = due.DayNumber - today.DayNumber;
            // With a due date 3 days before today, days is -3 and the label is "late" with 3. A
            // value of 0 gives "today" and 5 gives "in 5".
            return days >= 0 ? days == 0 ? Texts.Get("Rep.Due.Today") : Texts.Format("Rep.Due.In", days) : Texts.Format("Rep.Due.Late", -days);
        }
        // Late means due strictly before today, so an item due today counts in the not-yet-late
        // total.
        decimal Section(bool incoming, bool late) => items.Where(x => x.Incoming == incoming && (x.Item.Due < today) == late).Sum(x => x.Item.Open);

        var rows = items.OrderBy(x => x.Item.Due).ThenBy(x => x.Item.PartyCode, StringComparer.Ordinal)
            .Select(x => new object[]
            {
                x.Item.Due, DueLabel(x.Item.Due), PartyName(x.Item.PartyCode), x.Item.DocumentNumber, x.Item.Date,
                x.Incoming ? x.Item.Open : null, x.Incoming ? null : x.Item.Open,
                x.Item.HasDueDate ? "" : Texts.Get("Rep.Due.NoDate"),
            }).ToList();

        // The amounts are passed in this order: incoming late, incoming upcoming, outgoing late,
        // outgoing upcoming.
        return (rows, Texts.Format("Rep.Sum.ExpectedCash",
            Money(Section(true, true)), Money(Section(true, false)), Money(Section(false, true)), Money(Section(false, false))));
    }
}
