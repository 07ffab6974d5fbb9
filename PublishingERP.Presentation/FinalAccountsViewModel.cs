/*
 * Builds the income statement and the balance sheet for one screen from session queries, with
 * localized labels and amounts formatted in the session currency. The constructor picks a default
 * date range, wires the refresh and print commands, then loads once. Load parses the current
 * FromText and ToText, runs both queries, and replaces the bound row lists, the summary and the
 * balance warning. Each row comes either from a query line via View or from a section total via
 * Total. The print commands parse the date text again when they run, so edited dates reach the
 * printout even before a refresh.
 */
using PublishingERP.Application;
using PublishingERP.Domain;
namespace PublishingERP.Presentation;
/// <summary>One line of a statement, already disclosed for the active language.</summary>
public sealed record FinancialRowView(string Code, string Name, int Depth, string Amount, bool IsGroup)
{
    /// <summary>
    /// Each depth level adds two em spaces before the name, so depth 2 gives four em spaces and
    /// depth 0 leaves the name unchanged.
    /// </summary>
    public string IndentedName => string.Concat(Enumerable.Repeat("\u2003\u2003", Depth)) + Name;
}
/// <summary>
/// The two consolidated statements side by side — an owner reads the profit and the
/// position together.
/// </summary>
public sealed class FinalAccountsViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private string _from = "", _to = "", _summary = "", _balanceText = "";
    private bool _balanced = true;
    private IReadOnlyList<FinancialRowView> _income = Array.Empty<FinancialRowView>();
    private IReadOnlyList<FinancialRowView> _sheet = Array.Empty<FinancialRowView>();
    public FinalAccountsViewModel(ErpSession session)
    {
        _s = session;
        // The default year is the earliest year among open periods; when every period is closed,
        // the latest period year is used instead.
        var year = session.Kernel.Calendar.Periods.Where(p => !p.IsClosed).Select(p => (int?)p.Year).Min() is { } y
            ? y : session.Kernel.Calendar.Periods.Max(p => p.Year);
        // The default range covers the whole chosen year, from 1 January to 31 December.
        FromText = Display.Date(new DateOnly(year, 1, 1));
        ToText = Display.Date(new DateOnly(year, 12, 31));
        Refresh = new RelayCommand(() => Attempt(Load));
        PrintIncome = new RelayCommand(() => Attempt(() => PrintDocument(_s,
            () => PrintBuilder.IncomeStatement(_s, VoucherText.OptionalDate(FromText), VoucherText.OptionalDate(ToText)))));
        PrintBalanceSheet = new RelayCommand(() => Attempt(() => PrintDocument(_s,
            () => PrintBuilder.BalanceSheet(_s, VoucherText.OptionalDate(ToText)))));
        // Loads once at construction so the screen opens already filled for the default year.
        Load();
    }
    public RelayCommand Refresh { get; }
    public RelayCommand PrintIncome { get; }
    public RelayCommand PrintBalanceSheet { get; }
    /// <summary>
    /// A null value is stored as an empty string, so the date text is never null when Load parses
    /// it.
    /// </summary>
    public string FromText { get => _from; set => Set(ref _from, value ?? ""); }
    public string ToText { get => _to; set => Set(ref _to, value ?? ""); }
    public IReadOnlyList<FinancialRowView> IncomeRows { get => _income; private set => Set(ref _income, value); }
    public IReadOnlyList<FinancialRowView> BalanceSheetRows { get => _sheet; private set => Set(ref _sheet, value); }
    public string Summary { get => _summary; private set => Set(ref _summary, value); }
    public string BalanceText { get => _balanceText; private set => Set(ref _balanceText, value); }
    public bool IsBalanced { get => _balanced; private set => Set(ref _balanced, value); }
    public string IncomeTitle => Texts.Get("Final.IncomeTitle");
    public string BalanceSheetTitle => Texts.Get("Final.BalanceSheetTitle");
    private string Money(decimal v) => Display.Statement(v, _s.Currency.Decimals);
    private FinancialRowView View(FinancialLine l) =>
        new(l.Code, Names.Account(_s, l.Code, l.Name), l.Depth, Money(l.Amount), l.IsGroup);
    /// <summary>
    /// Total rows have no code, sit at depth 0 and are marked as groups; with no args the key's
    /// text is used as is, otherwise it is formatted with them.
    /// </summary>
    private FinancialRowView Total(string key, decimal amount, params object[] args) =>
        new("", args.Length == 0 ? Texts.Get(key) : Texts.Format(key, args), 0, Money(amount), true);
    private void Load()
    {
        var currency = _s.Currency.Code;
        var from = VoucherText.OptionalDate(FromText);
        var to = VoucherText.OptionalDate(ToText);
        var income = _s.Queries.IncomeStatement(currency, from, to, _s.Kernel.Mapping);
        // The balance sheet is a position at the To date only, so the From date does not affect
        // it.
        var sheet = _s.Queries.BalanceSheet(currency, to);
        var incomeRows = new List<FinancialRowView> { Total("Final.RevenueSection", income.TotalRevenue) };
        incomeRows.AddRange(income.Revenue.Select(View));
        if (income.HasCogs)
        {
            incomeRows.Add(Total("Final.Cogs", income.Cogs));
            // The label follows the sign: a negative gross profit uses the loss key, while zero
            // counts as a profit.
            incomeRows.Add(Total(income.GrossProfit < 0 ? "Final.GrossLoss" : "Final.GrossProfit", income.GrossProfit));
        }
        if (income.HasOperatingCosts)
        {
            incomeRows.Add(Total("Final.OperatingCosts", income.TotalOperatingCosts));
            incomeRows.AddRange(income.OperatingCosts.Select(View));
            incomeRows.Add(Total(income.ProfitAfterOperatingCosts < 0 ? "Final.AfterOperatingCostsLoss" : "Final.AfterOperatingCosts",
                income.ProfitAfterOperatingCosts));
        }
        // When operating costs have their own section, the remaining expenses are labelled
        // administrative; otherwise they form the general expenses section.
        incomeRows.Add(Total(income.HasOperatingCosts ? "Final.AdminExpenses" : "Final.ExpensesSection", income.OtherExpenses));
        incomeRows.AddRange(income.Expenses.Select(View));
        incomeRows.Add(Total(income.OperatingProfit < 0 ? "Final.OperatingLoss" : "Final.OperatingProfit", income.OperatingProfit));
        incomeRows.Add(Total(income.NetProfit < 0 ? "Final.NetLoss" : "Final.NetProfit", income.NetProfit));
        IncomeRows = incomeRows;
        var sheetRows = new List<FinancialRowView> { Total("Final.Assets", sheet.TotalAssets) };
        sheetRows.AddRange(sheet.Assets.Select(View));
        sheetRows.Add(Total("Final.Liabilities", sheet.TotalLiabilities));
        sheetRows.AddRange(sheet.Liabilities.Select(View));
        // The equity header adds the period result to the booked equity, so it already includes
        // the profit or loss row added after the equity accounts.
        sheetRows.Add(Total("Final.Equity", sheet.TotalEquity + sheet.PeriodResult));
        sheetRows.AddRange(sheet.Equity.Select(View));
        // The period result row is at depth 1 and is not a group, so it is indented like an
        // account line under equity.
        sheetRows.Add(new("", Texts.Get(sheet.PeriodResult < 0 ? "Final.PeriodLoss" : "Final.PeriodProfit"),
            1, Money(sheet.PeriodResult), false));
        sheetRows.Add(Total("Final.TotalEquityAndLiabilities", sheet.TotalEquityAndLiabilities));
        BalanceSheetRows = sheetRows;
        IsBalanced = sheet.IsBalanced;
        // When the sheet is unbalanced, the message shows assets minus equity and liabilities; for
        // example, assets of 1000 against 990 show 10.
        BalanceText = sheet.IsBalanced ? ""
            : Texts.Format("Final.Unbalanced", Money(sheet.TotalAssets - sheet.TotalEquityAndLiabilities));
        Summary = Texts.Format("Final.Summary", Money(income.TotalRevenue), Money(income.TotalExpenses), Money(income.NetProfit));
    }
}
