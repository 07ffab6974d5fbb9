using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>The current period's profit and loss against the one before it, account by account.</summary>
public sealed class PeriodComparisonViewModel : ReportViewModel
{
    /// <summary>
    /// Opens on the first of the current month through today, so the default comparison is month to
    /// date against the same number of days just before it.
    /// </summary>
    public PeriodComparisonViewModel(ErpSession s) : base(s, "PeriodComparison")
    {
        FromText = Display.Date(new DateOnly(s.Today.Year, s.Today.Month, 1));
        ToText = Display.Date(s.Today);
        Start();
    }

    // The comparison owns the period itself; the envelope's From/To would only restate the same two dates
    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Rep.Col.Line", ReportCell.Text, width: 0, weight: 3.4F),
        Col("Rep.Col.ThisPeriod", ReportCell.Money, 170, 1.6F),
        Col("Rep.Col.PreviousPeriod", ReportCell.Money, 170, 1.6F),
        Col("Rep.Col.Change", ReportCell.Money, 160, 1.5F),
        Col("Rep.Col.ChangeShare", ReportCell.Percent, 110, 1),
    ];

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        // Both ends are needed to size the earlier period, and an open or reversed range has
        // nothing to mirror.
        if (From is DateOnly from && To is DateOnly to && to >= from) { /* ok */ }
        else throw new DomainException(Texts.Get("Rep.Compare.NeedsPeriod"));

        // Inclusive count of days: 1 March to 10 March gives 10, so the earlier period runs 19
        // February to 28 February in a non-leap year.
        var days = to.DayNumber - from.DayNumber + 1;
        var previousTo = from.AddDays(-1);
        var previousFrom = previousTo.AddDays(-(days - 1));

        var current = S.Queries.IncomeStatement(S.Currency.Code, from, to, S.Kernel.Mapping);
        var previous = S.Queries.IncomeStatement(S.Currency.Code, previousFrom, previousTo, S.Kernel.Mapping);

        var rows = new List<object?[]>();

        // One line of figures for each side and the change between them
        void Line(string label, decimal current, decimal previous)
            => rows.Add([label, current, previous, current - previous,
                ReportViewModel.Share(current - previous, Math.Abs(previous))]);

        // Every account of the period, matched to the one of the same code before it
        void Accounts(IReadOnlyList<FinancialLine> current, IReadOnlyList<FinancialLine> previous)
        {
            // Group lines are totals of their accounts and would count twice; codes match
            // regardless of case, and a code repeated within one side throws here.
            var before = previous.Where(l => !l.IsGroup).ToDictionary(l => l.Code, l => l.Amount, StringComparer.OrdinalIgnoreCase);
            var nowByCode = current.Where(l => !l.IsGroup).ToDictionary(l => l.Code, l => l, StringComparer.OrdinalIgnoreCase);
            foreach (var line in current.Where(l => !l.IsGroup))
                Line(Names.Account(S, line.Code, line.Name), line.Amount, before.GetValueOrDefault(line.Code));

            // An account that carried something last period and not now is still part of the comparison
            foreach (var old in previous.Where(l => !l.IsGroup && !nowByCode.ContainsKey(l.Code)))
                Line(Names.Account(S, old.Code, old.Name), 0, old.Amount);
        }

        Accounts(current.Revenue, previous.Revenue);
        Line(Texts.Get("Rep.Compare.Revenue"), current.TotalRevenue, previous.TotalRevenue);

        if (current.HasCogs || previous.HasCogs)
        {
            Line(Texts.Get("Rep.Compare.Cogs"), current.Cogs, previous.Cogs);
            Line(Texts.Get("Rep.Compare.Gross"), current.GrossProfit, previous.GrossProfit);
        }
        var hasOperating = current.HasOperatingCosts || previous.HasOperatingCosts;
        if (hasOperating)
        {
            // Operating-cost accounts are listed only when either period has any, and their
            // presence also decides how the expense total below is labelled.
            Accounts(current.OperatingCosts, previous.OperatingCosts);
            Line(Texts.Get("Rep.Compare.OperatingCosts"), current.TotalOperatingCosts, previous.TotalOperatingCosts);
            Line(Texts.Get("Rep.Compare.AfterOperatingCosts"), current.ProfitAfterOperatingCosts, previous.ProfitAfterOperatingCosts);
        }

        Accounts(current.Expenses, previous.Expenses);
        Line(Texts.Get(hasOperating ? "Rep.Compare.AdminExpenses" : "Rep.Compare.Expenses"), current.OtherExpenses, previous.OtherExpenses);
        Line(Texts.Get("Rep.Compare.OperatingProfit"), current.OperatingProfit, previous.OperatingProfit);
        Line(Texts.Get("Rep.Compare.Net"), current.NetProfit, previous.NetProfit);

        return (rows,
            Texts.Format("Rep.Sum.Compare", PrintBuilder.Period(from, to), PrintBuilder.Period(previousFrom, previousTo)));
    }
}

/// <summary>Who did what, in the order it happened - a plain listing of the permanent record.</summary>
public sealed class UserActivityViewModel : ReportViewModel
{
    public UserActivityViewModel(ErpSession s) : base(s, "UserActivity")
    {
        // Seven days ending today, both ends included.
        FromText = Display.Date(s.Today.AddDays(-6));   // a week back is the usual look
        ToText = Display.Date(s.Today);
        Start();
    }

    public override bool HasPeriod => true;

    protected override IReadOnlyList<ReportColumn> BuildColumns() =>
    [
        Col("Rep.Col.When", ReportCell.Code, 150, 1.7F),
        Col("Rep.Col.User", ReportCell.Code, 120, 1.3F),
        Col("Rep.Col.Action", ReportCell.Text, 190, 2),
        Col("Rep.Col.Target", ReportCell.Code, 200, 2),
        Col("Rep.Col.Detail", ReportCell.Text, width: 0, weight: 3.6F),
    ];

    // An action is shown by what it is called, which sits where the raw code would
    private static string ActionName(string action)
    {
        var name = Texts.Get("Rep.Audit." + action);
        // A key with no text comes back starting with '⟦', so the raw action code is shown
        // instead.
        return name.StartsWith('⟦') ? action : name;
    }

    protected override (IReadOnlyList<object?[]> Rows, string Summary) Build()
    {
        // The newest first is how this page is read - the run's sequence says exactly what that is, and from the local
        // instant rather than the UTC one the log stores, so a date on the report is the date the user works in.
        List<(AuditEvent Event, DateTime Local)> entries = [.. S.Kernel.Log.Events
            .Select(e => (Event: e, Local: e.Stamp.AtUtc.ToLocalTime()))
            .Where(x => (From is not { } a || DateOnly.FromDateTime(x.Local) >= a)
                     && (To is not { } b || DateOnly.FromDateTime(x.Local) <= b))
            .OrderByDescending(x => x.Event.Sequence)];

        var rows = entries.Select(x => (object?[])
        [
            x.Local.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture),
            x.Event.Stamp.UserId,
            ActionName(x.Event.Action),
            x.Event.TargetId.Length > 0 ? x.Event.TargetId : x.Event.TargetType,
            DataText.Of(x.Event.Detail),
        ]).ToList();

        // A refusal is the one thing here worth counting up front
        var refusals = entries.Count(x => x.Event.Action == "Operation.Rejected");

        return (rows, Texts.Format("Rep.Sum.Activity",
            entries.Count, entries.Select(x => x.Event.Stamp.UserId).Distinct(StringComparer.OrdinalIgnoreCase).Count(), refusals));
    }
}
