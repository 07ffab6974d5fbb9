using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// One row of the budget-versus-actual report: what was planned on an account,
/// what it actually amounted to, and the gap between the two.
/// </summary>
/// <param name="Actual">
/// Always read on the account's own normal side (see
/// <see cref="AccountMeasurement.NaturalBalance"/>), so an overspent expense reads
/// positive and an over-earning income account reads positive too, whatever the
/// side it is naturally credited on.
/// </param>
public sealed record BudgetRow(
    string Code,
    string Name,
    AccountType Type,
    decimal Budget,
    decimal Actual)
{
    /// <summary>Positive when the account ran over: <c>Actual − Budget</c>.</summary>
    public decimal Variance => Actual - Budget;

    /// <summary>
    /// How much of the budget was used: <c>1</c> is on plan, above <c>1</c> is overrun.
    /// Null when nothing was planned, because taking the percentage of nothing would
    /// silently report every such account as having gone to plan.
    /// </summary>
    public decimal? Ratio => Budget is 0 ? null : Actual / Budget;
}

/// <param name="FromMonth">First month compared, inclusive (1 = January).</param>
/// <param name="ToMonth">Last month compared, inclusive.</param>
/// <param name="Rows">
/// Only accounts that carry a budget or had actuals — the unused rest of the chart
/// would bury the few lines the user came to see.
/// </param>
public sealed record BudgetReport(int Year, int FromMonth, int ToMonth, IReadOnlyList<BudgetRow> Rows)
{
    public decimal TotalBudget => Rows.Sum(r => r.Budget);
    public decimal TotalActual => Rows.Sum(r => r.Actual);
    /// <summary>
    /// Summing the rows' budgets and actuals makes this equal the sum of the rows' variances.
    /// Revenue and expense rows are both on their normal side, so they add together here.
    /// </summary>
    public decimal Variance => TotalActual - TotalBudget;
}

/// <summary>
/// Plans a year's spending and compares it with what the model's postings put
/// through — a controlling view layered over the same ledger the statements read,
/// so the two can never disagree about an amount.
/// </summary>
public sealed class BudgetOperations
{
    private readonly BudgetRegistry _budget;
    private readonly MasterDataService _masterData;
    private readonly ChartOfAccounts _chart;
    private readonly Ledger _ledger;
    private readonly UnitOfWork _transaction;
    private readonly Currency _currency;

    public BudgetOperations(
        BudgetRegistry budget,
        MasterDataService masterData,
        ChartOfAccounts chart,
        Ledger ledger,
        UnitOfWork transaction,
        Currency baseCurrency)
    {
        _budget = budget;
        _masterData = masterData;
        _chart = chart;
        _ledger = ledger;
        _transaction = transaction;
        _currency = baseCurrency;
    }

    /// <summary>
    /// The accounts a budget can be laid on: posting accounts on the two earning
    /// sides. A heading never carries figures of its own, and assets, liabilities
    /// and equity are not something a publisher budgets for.
    /// </summary>
    public IReadOnlyList<Account> Accounts() =>
        _chart.All.Where(a => a.IsPostable
            && a.Type is AccountType.Revenue or AccountType.Expense)
        .OrderBy(a => a.Code, StringComparer.Ordinal)
        .ToList();

    /// <summary>One account's plan for a year — the figure the report and the query use.</summary>
    public decimal YearTotal(string accountCode, int year) => _budget.YearTotal(accountCode, year);

    /// <summary>Whether any account is budgeted in a year — tells a year of nothing from one with a plan in it.</summary>
    public bool HasYear(int year) => _budget.HasYear(year);

    /// <summary>Every year that has anything planned, oldest first, so a year can be chosen rather than typed.</summary>
    public IReadOnlyCollection<int> Years => _budget.Years;

    /// <summary>Replaces an account's plan for a year with the given total.</summary>
    /// <remarks>
    /// The total is split across the twelve months rather than stored once: a plan of
    /// 120,000 for a year is, for reporting, 10,000 a month — and one amount per month
    /// is what lets the report grow a month view later without the figures being
    /// reinvented. Rounding each month first and giving December the difference from
    /// the year total keeps the lines adding back to exactly the total entered, a cent
    /// dropped at either end being a mismatch no report could explain.
    /// </remarks>
    public void SetBudget(string accountCode, int year, decimal yearTotal) =>
        _transaction.Run(nameof(SetBudget), () =>
        {
            string code = Require(accountCode);
            // If Round goes to cents, 1,000 a year gives 1000/12 = 83.333… → 83.33 for January to
            // November, and December gets 1,000 − 11 × 83.33 = 83.37, so the twelve lines add back
            // to exactly 1,000.
            decimal monthly = _currency.Round(yearTotal / 12m);

            for (int month = 1; month <= 12; month++)
            {
                // Only December absorbs the rounding remainder. A negative or zero total follows
                // the same split.
                decimal amount = month < 12
                    ? monthly
                    : yearTotal - monthly * 11m;
                _masterData.SaveBudgetLine(new BudgetLine(code, year, month, amount));
            }
            return true;
        });

    /// <summary>Sets every account's planned amounts for a year to zero.</summary>
    public void ClearBudget(int year) =>
        _transaction.Run(nameof(ClearBudget), () =>
        {
            EnsureYear(year);

            // The year's lines are copied to a list before any save, so the loop never walks a
            // collection that the saves may change underneath it.
            foreach (BudgetLine line in _budget.All.Where(l => l.Year == year).ToList())
                _masterData.SaveBudgetLine(line with { Amount = 0m });
            return true;
        });

    /// <summary>Plan against actual for one year, over a span of months.</summary>
    /// <param name="year">The year being reported on.</param>
    /// <param name="fromMonth">First month, inclusive; a full year is January to December.</param>
    /// <param name="toMonth">Last month, inclusive.</param>
    /// <param name="includeUnbudgeted">
    /// Whether an account with actuals but no plan gets a row. Left in (the default),
    /// spending nobody planned still appears — a budget report that hides it looks
    /// cleanest for the planners and is the worst one to issue.
    /// </param>
    public BudgetReport Report(int year, int fromMonth = 1, int toMonth = 12, bool includeUnbudgeted = true)
    {
        EnsureYear(year);
        // Months are checked before any DateOnly is built, so a bad month raises this domain
        // message rather than the date type's own out-of-range error.
        if (fromMonth is < 1 or > 12 || toMonth is < 1 or > 12)
            throw new DomainException("الشهر رقم بين واحد واثني عشر.");
        if (toMonth < fromMonth)
            throw new DomainException("شهر النهاية قبل شهر البداية.");

        DateOnly from = new(year, fromMonth, 1);
        // The span ends on the last day of toMonth, so February gets 28 or 29 days depending on
        // the year. Combined with the inclusive checks above, March to May covers 1 March through
        // 31 May.
        DateOnly to = new(year, toMonth, DateTime.DaysInMonth(year, toMonth));

        // Actuals gathered once for the year's chosen months, so each row is a lookup
        // rather than a sweep of the ledger per account.
        var actual = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (JournalEntry entry in _ledger.Entries)
        {
            // Only entries in the base currency count toward actuals. Entries in any other
            // currency are skipped, not converted, so a plan is only ever compared with amounts in
            // its own currency.
            if (!string.Equals(entry.Currency, _currency.Code, StringComparison.OrdinalIgnoreCase)
                || entry.Date < from || entry.Date > to)
                continue;

            foreach (JournalLine line in entry.Lines)
            {
                actual.TryGetValue(line.AccountCode, out decimal running);
                // Debits and credits on one account net against each other here. A missing key
                // starts from zero, because TryGetValue leaves running at default.
                actual[line.AccountCode] = running + line.Signed;
            }
        }

        List<BudgetRow> rows = Accounts()
            .Select(account =>
            {
                // The range is inclusive at both ends: fromMonth 3 to toMonth 5 sums months 3, 4
                // and 5.
                decimal planned = Enumerable.Range(fromMonth, toMonth - fromMonth + 1)
                    .Sum(m => _budget.Of(account.Code, year, m));
                decimal taken = actual.GetValueOrDefault(account.Code);

                // The ledger holds signed amounts — debit positive — so a credit-side
                // earning account's running total is negative. Shown on its normal
                // side instead, an overspent expense and an over-earning income row
                // both read as the positive numbers a person expects to see printed.
                decimal shown = account.Type == AccountType.Revenue ? -taken : taken;

                return new BudgetRow(account.Code, account.Name, account.Type, planned, shown);
            })
            .Where(r => includeUnbudgeted || r.Budget != 0m)
            .Where(r => r.Budget != 0m || r.Actual != 0m)
            .ToList();

        return new BudgetReport(year, fromMonth, toMonth, rows);
    }

    private static string Require(string code)
    {
        // A null code is treated like a blank one, so both fail with the same message, and
        // surrounding spaces never reach the stored line.
        string trimmed = (code ?? "").Trim();
        if (trimmed.Length == 0) throw new DomainException("كود الحساب مطلوب.");
        return trimmed;
    }

    private static void EnsureYear(int year)
    {
        // A year outside 1900 to 2999 is rejected before anything is read or written.
        if (year is < 1900 or > 2999)
            throw new DomainException($"سنة الموازنة غير معقولة: {year}.");
    }
}
