using System;
using System.Collections.Generic;
using System.Linq;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>VAT to pay or to recover, set out the way the return itself asks for it.</summary>
public sealed class VatSummaryViewModel : ReportViewModel
{
    public VatSummaryViewModel(ErpSession s) : base(s, "VatSummary")
    {
        FromText = Display.Date(new DateOnly(s.Today.Year, s.Today.Month, 1));
        ToText = Display.Date(s.Today);
        Start();
    }

    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Rep.Col.Line", ReportCell.Text, width: 0, weight: 4),
        Col("Rep.Col.TaxBase", ReportCell.Money, 190, 1.6F),
        Col("Rep.Col.Tax", ReportCell.Money, 190, 1.6F),
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        // No VAT account has been named at all: there is nothing whatsoever to report on, and a table of
        // zeroes would simply read as "no VAT" - which is not what is known
        if (!S.Kernel.Mapping.IsMapped("Tax.Output") && !S.Kernel.Mapping.IsMapped("Tax.Input"))
            throw new DomainException(Texts.Get("Rep.Vat.NoAccounts"));

        var vat = TaxReports.Vat(S.Kernel.Documents, S.Kernel.Ledger, S.Kernel.Mapping,
            S.Currency.Code, From, To);

        var rows = new List<object?[]>();
        // A heading row carries no figures, so both money cells stay null.
        void Head(string key) => rows.Add([$"— {Texts.Get(key)} —", null, null]);

        // A section per side, its own transactions then its own total
        void Side(IReadOnlyList<VatLine> lines, string prefix, string totalKey, decimal total)
        {
            foreach (var l in lines)
                rows.Add([Texts.Format(prefix, Texts.Get("Rep.Vat.Cat." + l.Key)), l.Base, l.Tax]);
            // Lines without a base count as zero in the base total; the tax total comes from the
            // report rather than a sum of its lines.
            rows.Add([Texts.Get(totalKey), lines.Sum(l => l.Base ?? 0), total]);
        }

        Head("Rep.Vat.Output");
        Side(vat.Output, "Rep.Vat.Sales", "Rep.Vat.OutputTotal", vat.OutputTax);
        Head("Rep.Vat.Input");
        Side(vat.Input, "Rep.Vat.Purchases", "Rep.Vat.InputTotal", vat.InputTax);

        Head("Rep.Vat.Result");
        // The net is shown as a positive amount, with the label saying whether it is due or to be
        // recovered.
        rows.Add([Texts.Get(vat.Net >= 0 ? "Rep.Vat.NetDue" : "Rep.Vat.NetCredit"), null, Math.Abs(vat.Net)]);

        // VAT with nothing in this period's transactions behind it is still VAT, listed on its own
        if (vat.Other.Count > 0)
        {
            Head("Rep.Vat.Other");
            foreach (var o in vat.Other)
                rows.Add([Texts.Format("Rep.Vat.OtherLine", Display.Isolate(o.Key), DataText.Of(o.Detail)), null, o.Tax]);
        }

        Head("Rep.Vat.Balance");
        rows.Add([Texts.Get("Rep.Vat.Opening"), null, vat.Opening]);
        rows.Add([Texts.Get("Rep.Vat.Movement"), null, vat.LedgerMovement]);
        // Opening plus ledger movement gives the closing balance, again shown unsigned with its
        // direction in the label.
        rows.Add([Texts.Get(vat.Closing >= 0 ? "Rep.Vat.ClosingDue" : "Rep.Vat.ClosingCredit"), null, Math.Abs(vat.Closing)]);

        return (rows, Texts.Format("Rep.Sum.Vat", Money(vat.OutputTax), Money(vat.InputTax),
            Texts.Get(vat.Net >= 0 ? "Rep.Vat.Due" : "Rep.Vat.Credit"), Money(Math.Abs(vat.Net))));
    }
}

/// <summary>The cash statement for the period, set out by activity.</summary>
public sealed class CashFlowViewModel : ReportViewModel
{
    public CashFlowViewModel(ErpSession s) : base(s, "CashFlow")
    {
        // The default period is the year to date.
        FromText = Display.Date(new DateOnly(s.Today.Year, 1, 1));
        ToText = Display.Date(s.Today);
        Start();
    }

    public override bool HasPeriod => true;

    /// <summary>Whether the period is compared with the same span a year back: only when both ends are given.</summary>
    private bool Compares => From is not null && To is not null;

    // Comparison is a request, not a column that sits empty the rest of the time
    protected override IReadOnlyList<ReportColumn> BuildColumns()
    {
        var cols = new List<ReportColumn>
        {
            Col("Rep.Col.Line", ReportCell.Text, width: 0, weight: 3.6F),
            Col("Rep.Col.CashReceived", ReportCell.Money, 150, 1.4F),
            Col("Rep.Col.PaidOut", ReportCell.Money, 150, 1.4F),
            Col("Rep.Col.Net", ReportCell.Money, 150, 1.4F),
        };
        // The extra column appears only when comparison is on, and every row built must then carry
        // five cells to match.
        if (Compares) cols.Add(Col("Rep.Col.SamePeriodLastYear", ReportCell.Money, 170, 1.5F));
        return cols;
    }

    private CashFlowReport Flow(DateOnly? from, DateOnly? to) =>
        CashFlowReports.Build(S.Kernel.Ledger, S.Kernel.Chart, S.Kernel.Mapping, S.Kernel.Parties,
            S.Vouchers.TreasuryAccounts(), S.Currency.Code, from, to);

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        var from = From;
        var to = To;

        // Compared against the same span exactly one year back, when both ends of the period are given
        var compares = from is not null && to is not null;
        var current = Flow(from, to);
        var previous = compares
            ? Flow(from!.Value.AddYears(-1), to!.Value.AddYears(-1))
            : null;

        var rows = new List<object?[]>();

        // A section heading
        void Section(string key) => rows.Add(Line("— " + Texts.Get(key) + " —", null, null, null, null));

        void Lines(IReadOnlyList<CashFlowLine> lines, IReadOnlyList<CashFlowLine>? previousLines, string totalKey)
        {
            // A key repeated within the earlier lines throws here.
            var before = previousLines?.ToDictionary(l => l.Key, l => l.Net) ?? [];
            foreach (var l in lines)
                rows.Add(Line(Texts.Get("Rep.Cash." + l.Key), l.In, l.Out, l.Net, compares ? before.GetValueOrDefault(l.Key) : null));

            // A line that moved last year but not in this period is still shown, at nothing now
            var brought = previousLines?.Where(p => lines.All(l => l.Key != p.Key)) ?? [];
            foreach (var p in brought)
                rows.Add(Line(Texts.Get("Rep.Cash." + p.Key), 0, 0, 0, p.Net));

            rows.Add(Line(Texts.Get(totalKey), lines.Sum(l => l.In), lines.Sum(l => l.Out), lines.Sum(l => l.Net),
                previousLines?.Sum(l => l.Net)));
        }

        Section("Rep.Cash.Operating");
        Lines(current.Operating, previous?.Operating, "Rep.Cash.OperatingNet");

        Section("Rep.Cash.Financing");
        Lines(current.Financing, previous?.Financing, "Rep.Cash.FinancingNet");

        Section("Rep.Cash.Summary");
        // Transfers between cash accounts show the same amount in and out with no net effect, so
        // their comparison is zero by definition.
        rows.Add(Line(Texts.Get("Rep.Cash.Transfers"), current.Transfers, current.Transfers, 0, compares ? 0 : null));
        rows.Add(Line(Texts.Get("Rep.Cash.NetChange"), null, null, current.NetChange, previous?.NetChange));
        rows.Add(Line(Texts.Get("Rep.Cash.Opening"), null, null, current.OpeningCash, previous?.OpeningCash));
        rows.Add(Line(Texts.Get("Rep.Cash.Closing"), null, null, current.ClosingCash, previous?.ClosingCash));

        // The opening and closing balances of the two deferred-cheque accounts, received and issued
        Section("Rep.Cash.ChecksHead");
        rows.Add(Line(Texts.Get("Rep.Cash.ChecksInOpening"), null, null, current.OpeningChecksIn, previous?.OpeningChecksIn));
        rows.Add(Line(Texts.Get("Rep.Cash.ChecksInClosing"), null, null, current.ClosingChecksIn, previous?.ClosingChecksIn));
        rows.Add(Line(Texts.Get("Rep.Cash.ChecksOutOpening"), null, null, current.OpeningChecksOut, previous?.OpeningChecksOut));
        rows.Add(Line(Texts.Get("Rep.Cash.ChecksOutClosing"), null, null, current.ClosingChecksOut, previous?.ClosingChecksOut));

        // A statement that does not reconcile says so in its summary line
        return (rows, Texts.Format(current.Reconciles ? "Rep.Sum.CashFlow" : "Rep.Sum.CashFlowBroken",
            Money(current.OpeningCash), Money(current.NetChange), Money(current.ClosingCash)));

        // Declared after the return but usable throughout, since local functions are visible
        // across the whole method; it keeps the row width in step with the columns.
        object?[] Line(string label, decimal? received, decimal? paid, decimal? net, decimal? previous) =>
            compares ? [label, received, paid, net, previous] : [label, received, paid, net];
    }
}
