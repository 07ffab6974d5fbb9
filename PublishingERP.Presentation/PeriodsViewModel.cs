/*
 * Lists the company's fiscal periods as display rows and runs month close, month reopen and year
 * close through the session. Reload rebuilds the rows and the year list from the session, then
 * picks a default year. Setting Year rebuilds the year-close preview and clears the confirmation.
 * Every command runs inside Attempt. The month commands act on the selected row, then reload and
 * reselect the same year and month.
 */
using System.Linq;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One row of the periods list.</summary>
public sealed record PeriodRowView(int Year, int Month, string Period, string Status, int Entries, bool IsClosed);

/// <summary>
/// The fiscal period calendar — the month list, close and reopen month
/// by month, and the year closing step: closing entry, profit and loss, and
/// the new year's opening, with a plain preview and a confirmation before it.
/// </summary>
public sealed class PeriodsViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private PeriodRowView? _selected;
    private int? _year;
    private bool _confirm;
    private IReadOnlyList<PeriodRowView> _rows = Array.Empty<PeriodRowView>();
    private string _preview = "";

    /// <summary>Years with known periods, ascending.</summary>
    public IReadOnlyList<int> Years { get; private set; } = Array.Empty<int>();

    public PeriodsViewModel(ErpSession session)
    {
        _s = session;
        ClosePeriod = new RelayCommand(() => Attempt(() => Act(p => SessionCommands.Do(_s, _s.Periods.ClosePeriod, p.Year, p.Month), "Periods.Closed")));
        ReopenPeriod = new RelayCommand(() => Attempt(() => Act(p => SessionCommands.Do(_s, _s.Periods.ReopenPeriod, p.Year, p.Month), "Periods.Reopened")));
        CloseYear = new RelayCommand(() => Attempt(DoCloseYear));
        Reload();
    }

    public RelayCommand ClosePeriod { get; }
    public RelayCommand ReopenPeriod { get; }
    public RelayCommand CloseYear { get; }

    /// <summary>Every period of the company, ascending.</summary>
    public IReadOnlyList<PeriodRowView> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    public PeriodRowView? Selected { get => _selected; set => Set(ref _selected, value); }
    public string YearPreview { get => _preview; private set => Set(ref _preview, value); }

    /// <summary>The confirmation of a year close.</summary>
    public bool ConfirmYearClose { get => _confirm; set => Set(ref _confirm, value); }

    public int? Year
    {
        get => _year;
        set { if (Set(ref _year, value)) ShowPreview(); }
    }

    private void Reload()
    {
        // The period label pads the month to two digits in invariant culture, so year 2024, month
        // 3 becomes "2024/03".
        Rows = _s.Periods.Periods()
            .Select(p => new PeriodRowView(p.Year, p.Month,
                $"{p.Year.ToString(System.Globalization.CultureInfo.InvariantCulture)}/{p.Month.ToString("00", System.Globalization.CultureInfo.InvariantCulture)}",
                Texts.Get(p.IsClosed ? "Periods.StatusClosed" : "Periods.StatusOpen"), p.Entries, p.IsClosed))
            .ToList();

        Years = Rows.Select(r => r.Year).Distinct().OrderBy(y => y).ToList();
        Raise(nameof(Years));

        // Clearing the field first makes the Year assignment below see a new value, so the preview
        // is rebuilt even when the same year is picked again.
        _year = null;
        // Picks the earliest year not yet closed, otherwise the latest year, otherwise null when
        // there are no periods. For example, with 2022 closed and 2023 and 2024 open it picks
        // 2023; with all three closed it picks 2024.
        Year = Years.Where(y => !_s.Periods.IsYearClosed(y)).Select(y => (int?)y).FirstOrDefault()
               ?? (Years.Count > 0 ? Years[^1] : null);
    }

    private void ShowPreview()
    {
        // Any change of year, including the one made by Reload, withdraws the confirmation, so a
        // confirmation given for one year never carries over to another.
        ConfirmYearClose = false;
        if (_year is not { } year)
        {
            YearPreview = "";
            return;
        }

        var p = _s.Periods.Preview(year);
        var dec = _s.Currency.Decimals;
        // The sign of NetProfit chooses the Profit or Loss wording, and the amount is shown
        // without its sign; a result of -250 reads as a loss of 250.
        YearPreview = p.AlreadyClosed
            ? Texts.Format("Periods.YearAlreadyClosed", year)
            : Texts.Format("Periods.YearPreview", year,
                VoucherText.Total(p.Revenue, dec), VoucherText.Total(p.Expenses, dec),
                Texts.Get(p.NetProfit >= 0 ? "Periods.Profit" : "Periods.Loss"),
                VoucherText.Total(Math.Abs(p.NetProfit), dec), Display.Date(p.ClosingDate),
                p.Accounts, year + 1);
    }

    private void Act(Action<PeriodRowView> act, string message)
    {
        if (_selected is not { } p) throw new DomainException(Texts.Get("Print.ChooseRow"));
        act(p);

        // The key is taken before Reload, because Reload replaces Rows with new records and the
        // old selection would not match any of them.
        var key = (p.Year, p.Month);
        Reload();
        Selected = Rows.FirstOrDefault(r => (r.Year, r.Month) == key);
        Info = Texts.Format(message, p.Period);
    }

    private void DoCloseYear()
    {
        if (_year is not { } year) throw new DomainException(Texts.Get("Periods.ChooseYear"));
        // A year close goes ahead only with both a chosen year and ConfirmYearClose set.
        if (!_confirm) throw new DomainException(Texts.Get("Periods.ConfirmRequired"));

        var closing = SessionCommands.Do(_s, _s.Periods.CloseYear, year);
        Reload();
        // When CloseYear returns no closing entry, the message names only the closed year and the
        // next one.
        Info = closing is null
            ? Texts.Format("Periods.YearClosedEmpty", year, year + 1)
            : Texts.Format("Periods.YearClosed", year, closing.Number, year + 1);
    }
}
