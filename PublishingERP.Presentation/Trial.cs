using PublishingERP.Application;

namespace PublishingERP.Presentation;

/// <summary>One row of the trial balance as it is shown.</summary>
public sealed record TrialRowView(
    string Code, string Name, string? Debit, string? Credit);

/// <summary>
/// Trial balance for an optional date and the current currency. Lines carry
/// no currency of their own (a journal has one), so the report is shown in
/// the <em>selected</em> currency and limited to documents posted in it.
/// </summary>
public sealed class TrialBalanceViewModel : PageViewModel, IRefreshable
{
    /// <summary>
    /// Called from outside to re-read the figures; it runs the same Load as the Refresh command, so
    /// AsOfText is re-parsed each time.
    /// </summary>
    public void Reload()
    {
        Load();
    }

    private readonly ErpSession _session;

    /// <summary>Empty means "as of today".</summary>
    public string AsOfText { get; set; } = "";

    public TrialBalanceViewModel(ErpSession session)
    {
        _session = session;
        Refresh  = new RelayCommand(Load);
        // Loading in the constructor means the page never shows empty lists before the first
        // refresh.
        Load();
    }

    public RelayCommand Refresh { get; }

    private IReadOnlyList<TrialRowView> _rows = Array.Empty<TrialRowView>();
    public IReadOnlyList<TrialRowView> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    private string _totalDebit = "";
    public string TotalDebit
    {
        get => _totalDebit;
        private set => Set(ref _totalDebit, value);
    }

    private string _totalCredit = "";
    public string TotalCredit
    {
        get => _totalCredit;
        private set => Set(ref _totalCredit, value);
    }

    private string _header = "";
    public string Header
    {
        get => _header;
        private set => Set(ref _header, value);
    }

    private string _status = "";
    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    private bool _balanced;
    public bool IsBalanced
    {
        get => _balanced;
        private set => Set(ref _balanced, value);
    }

    private void Load()
    {
        Attempt(() =>
        {
            // A blank date stays null, which the query takes as no cut-off; the header then shows
            // the all-dates text instead of a date.
            DateOnly? asOf = null;
            if (!string.IsNullOrWhiteSpace(AsOfText))
            {
                // An unreadable date throws rather than falling back to null, so a typo never
                // silently widens the report to all dates.
                if (!Display.TryParseDate(AsOfText, out var parsed))
                    throw new PublishingERP.Domain.DomainException(Texts.Get("TB.DateInvalid"));
                asOf = parsed;
            }

            // The currency's own decimal count is used for every figure, so rows, totals and the
            // difference line up to the same places.
            var decimals = _session.Currency.Decimals;
            var trial = _session.Queries.TrialBalance(_session.Currency.Code, asOf, false);

            Rows = trial.Rows
                .Select(r => new TrialRowView(
                    r.Code, Names.Account(_session, r.Code, r.Name),
                    Display.Money(r.Debit,  decimals),
                    Display.Money(r.Credit, decimals)))
                .ToList();

            TotalDebit   = Display.Money(trial.TotalDebit,  decimals);
            TotalCredit  = Display.Money(trial.TotalCredit, decimals);
            // IsBalanced comes from the query result itself, not from comparing the two formatted
            // total strings, which could agree after rounding while the amounts differ.
            IsBalanced   = trial.IsBalanced;

            // A trial balance that does not add up is the single most serious
            // error in the system, so it is never an ignorable footnote.
            Status = trial.IsBalanced
                ? ""
                : Texts.Format("TB.Unbalanced",
                               Display.Money(trial.TotalDebit - trial.TotalCredit, decimals));

            Header = Texts.Format("TB.Header",
                                  asOf is { } value ? Display.Date(value) : Texts.Get("TB.AllDates"),
                                  _session.Currency.Code);
        });
    }
}
