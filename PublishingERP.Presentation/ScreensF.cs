/*
 * Shows the aging of trade balances, either receivables or payables, as of a date the user types.
 * The constructor sets the date to the session's today and loads straight away. Refresh and
 * switching between receivable and payable both reload through Attempt; editing the date alone
 * does not reload. Load resolves the trade account mapped to the chosen role, or shows a message
 * when none is mapped.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

public sealed record AgingRowView(
    string Party, string Current, string Days30, string Days60, string Days90, string Older,
    string Total);

/// <summary>The customers (or suppliers) aging report.</summary>
public sealed class AgingViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private string _asOf = "";
    private string _summary = "";
    private bool _receivable = true;
    private IReadOnlyList<AgingRowView> _rows = Array.Empty<AgingRowView>();

    public AgingViewModel(ErpSession session)
    {
        _s = session;
        AsOfText = Display.Date(session.Today);
        Refresh = new RelayCommand(() => Attempt(Load));
        // Called directly rather than through Attempt, so a failure here escapes the constructor.
        Load();
    }

    public RelayCommand Refresh { get; }
    public string Hint => Texts.Get("Aging.Hint");

    public string AsOfText
    {
        get => _asOf;
        set => Set(ref _asOf, value ?? "");
    }

    public IReadOnlyList<AgingRowView> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    public bool IsReceivable
    {
        get => _receivable;
        set
        {
            // Set returns true only on a real change, so IsPayable is raised and the report
            // reloads once per switch. Setting IsPayable also routes through here.
            if (Set(ref _receivable, value))
            {
                Raise(nameof(IsPayable));
                Attempt(Load);
            }
        }
    }

    public bool IsPayable
    {
        get => !_receivable;
        set => IsReceivable = !value;
    }

    private void Load()
    {
        var role = _receivable ? "AR.Trade" : "AP.Trade";
        if (!_s.Kernel.Mapping.IsMapped(role))
        {
            Rows = Array.Empty<AgingRowView>();
            Summary = Texts.Get("Aging.NoAccount");
            return;
        }
        var d = _s.Currency.Decimals;
        var report = AgingQueries.Aging(_s.Kernel.Ledger,
            _s.Kernel.Mapping.Resolve(role), _s.Currency.Code,
            VoucherText.OptionalDate(AsOfText) ?? _s.Today, _receivable);

        Rows = report.Rows.Select(r => new AgingRowView(
            VoucherText.PartyName(_s, r.PartyCode), Bucket(r.Current), Bucket(r.Days30),
            Bucket(r.Days60), Bucket(r.Days90), Bucket(r.Older),
            Display.Money(r.Total, d))).ToList();
        // The summary merges the buckets into three groups: current, 30 plus 60 days, and 90 days
        // plus older.
        Summary = Texts.Format("Aging.Summary",
            report.Rows.Count,
            VoucherText.Total(report.Total, d),
            VoucherText.Total(report.Current, d),
            VoucherText.Total(report.Days30 + report.Days60, d),
            VoucherText.Total(report.Days90 + report.Older, d));
    }

    /// <summary>
    /// A zero bucket shows as blank so that only nonzero ages stand out. The Total column always
    /// shows a figure.
    /// </summary>
    private string Bucket(decimal v) =>
        v == 0 ? "" : Display.Money(v, _s.Currency.Decimals);
}
