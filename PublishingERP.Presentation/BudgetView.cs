/*
 * Loads a budget report for one year and a range of months, turns each row into display strings
 * and flags the rows that are over budget. The user can set one account's budget for the year or
 * clear the whole year. Changing the year, the from-month or the to-month reloads the report
 * through Attempt. Selecting a row fills the amount box with that account's total for the year.
 * Save and Clear write through SessionCommands.Do and reload before the info message is set.
 * Year() parses YearText again at every use, so a bad year raises a DomainException wherever it is
 * called.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One budgeted account as it appears on screen.</summary>
public sealed record BudgetRowView(
    string Code,
    string Name,
    string Budget,
    string Actual,
    string Variance,
    string Ratio,
    bool IsOver);

/// <summary>Sets the yearly budget per account and lists budget against actual.</summary>
public sealed class BudgetViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private BudgetRowView _selected;
    private string _year;
    private string _amount = "";
    private string _summary = "";
    private int _from = 1;
    private int _to = 12;
    private IReadOnlyList<BudgetRowView> _rows = [];

    public BudgetViewModel(ErpSession session)
    {
        _s = session;
        // The year starts as the session's current year, written with invariant digits.
        _year = session.Today.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Months = [.. Enumerable.Range(1, 12)
            .Select(m => new Choice<int>(m, Texts.Get("Month." +
                m.ToString(System.Globalization.CultureInfo.InvariantCulture))))];
        ToMonth = 12;
        Save = new RelayCommand(() => Attempt(Post));
        Clear = new RelayCommand(() => Attempt(Wipe));
        Refresh = new RelayCommand(() => Attempt(Load));
        // The first load is called directly rather than through Attempt, so an exception here
        // leaves the constructor.
        Load();
    }

    public IReadOnlyList<Choice<int>> Months { get; }
    public RelayCommand Save { get; }
    public RelayCommand Clear { get; }
    public RelayCommand Refresh { get; }
    public string Hint => Texts.Get("Budget.Hint");

    public string YearText
    {
        get => _year;
        set { if (Set(ref _year, value ?? "")) Attempt(Load); }
    }

    public int FromMonth
    {
        get => _from;
        set { if (Set(ref _from, value)) Attempt(Load); }
    }

    public int ToMonth
    {
        get => _to;
        set { if (Set(ref _to, value)) Attempt(Load); }
    }

    public string AmountText { get => _amount; set => Set(ref _amount, value ?? ""); }

    public IReadOnlyList<BudgetRowView> Rows { get => _rows; private set => Set(ref _rows, value); }
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    /// <summary>Choosing a line fills the box with what it already carries for the named year.</summary>
    public BudgetRowView Selected
    {
        get => _selected;
        set
        {
            // Nothing is read when the selection is unchanged or cleared to null, and in those
            // cases AmountText keeps its text.
            if (!Set(ref _selected, value) || value is null) return;
            Error = null;
            Info = null;
            Attempt(() => AmountText = ShowAmount(_s.Budgets.YearTotal(value.Code, Year())));
        }
    }

    private int Year()
    {
        // Digits go through Display.Western before the invariant integer parse, and any text that
        // fails the parse becomes a DomainException.
        if (!int.TryParse(Display.Western(YearText).Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int year))
            throw new DomainException(Texts.Get("Budget.YearInvalid"));
        return year;
    }

    /// <summary>
    /// A zero amount shows as an empty box, so 0 becomes "" and 1500.5 becomes "1500.5".
    /// </summary>
    private static string ShowAmount(decimal v) => v == 0 ? "" : v.ToString(CultureInfo.InvariantCulture);

    private void Load()
    {
        int decimals = _s.Currency.Decimals;
        BudgetReport report = _s.Budgets.Report(Year(), FromMonth, ToMonth, true);
        Rows = [.. report.Rows.Select(r => new BudgetRowView(
            r.Code, Names.Account(_s, r.Code, r.Name),
            VoucherText.Total(r.Budget, decimals), VoucherText.Total(r.Actual, decimals),
            VoucherText.Delta(r.Variance, decimals, "Delta.Up", "Delta.Down"),
            r.Ratio is { } ratio ? Display.Percent(ratio) : "",
            r.Type == AccountType.Revenue ? r.Variance > 0m : r.Variance < 0m))];

        // The rows are new record instances, so the selection is matched again by code. Writing
        // the field directly skips the Selected setter and leaves AmountText alone, and the
        // selection becomes null if the code is no longer listed.
        string keep = _selected?.Code;
        _selected = Rows.FirstOrDefault(r => r.Code == keep);
        Raise(nameof(Selected));

        // Totals are shown only when the year has a budget; otherwise the message names the typed
        // year.
        Summary = _s.Budgets.HasYear(Year())
            ? Texts.Format("Budget.Summary",
                VoucherText.Total(report.TotalBudget, decimals),
                VoucherText.Total(report.TotalActual, decimals),
                VoucherText.Delta(report.Variance, decimals, "Delta.Up", "Delta.Down"))
            : Texts.Format("Budget.None", Display.Isolate(YearText));
    }

    private void Post()
    {
        if (_selected is null) throw new DomainException(Texts.Get("Budget.ChooseRow"));
        // The amount must parse and must not be negative, which lets zero through.
        if (!VoucherText.TryAmount(AmountText, out decimal amount) || amount < 0m)
            throw new DomainException(Texts.Get("Voucher.AmountInvalid"));
        // The row is captured before Load replaces _selected, so the message still names the
        // account that was saved.
        var row = _selected;
        SessionCommands.Do(_s, _s.Budgets.SetBudget, row.Code, Year(), amount);
        Load();
        Info = Texts.Format("Budget.Saved", row.Name, Display.Isolate(YearText),
            VoucherText.Total(amount, _s.Currency.Decimals));
    }

    private void Wipe()
    {
        int year = Year();
        // Clearing a year that has no budget is refused with the same message the summary uses.
        if (!_s.Budgets.HasYear(year))
            throw new DomainException(Texts.Format("Budget.None", Display.Isolate(YearText)));
        SessionCommands.Do(_s, _s.Budgets.ClearBudget, year);
        AmountText = "";
        Load();
        Info = Texts.Format("Budget.Cleared", Display.Isolate(YearText));
    }
}
