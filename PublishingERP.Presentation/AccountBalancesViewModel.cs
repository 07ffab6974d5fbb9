using System.Linq;
using PublishingERP.Application;
using PublishingERP.Persistence;

namespace PublishingERP.Presentation;

/// <summary>One account line of the trial balance, already written as people read it.</summary>
public sealed record AccountMovementRowView(string Code, string Name, string Opening, string Debit, string Credit, string Closing);

/// <summary>
/// The trial balance: every account a movement reaches, with what it was carried at, what it gained and
/// lost, and what it is carried at after — the list the period is settled up from. Debit and credit sit
/// side by side over the whole list, so a book that does not balance shows before anything else is done.
/// </summary>
public sealed class AccountBalancesViewModel : PageViewModel
{
    private readonly ErpSession _s;

    public AccountBalancesViewModel(ErpSession session)
    {
        _s = session;
        // A user refresh goes through Attempt; the load in the constructor does not.
        Refresh = new RelayCommand(() => Attempt(Load));
        // The first load runs with both dates empty, which OptionalDate reads as no limit on that
        // side.
        Load();
    }

    public RelayCommand Refresh { get; }

    /// <summary>The footnote the page carries under its list.</summary>
    public string Hint => Texts.Get("Balances.Hint");

    private string _from = "";
    /// <summary>Where the period begins — the date the OPENING column is the balance at.</summary>
    public string FromText { get => _from; set => Set(ref _from, value ?? ""); }

    private string _to = "";
    /// <summary>Where the period ends.</summary>
    public string ToText { get => _to; set => Set(ref _to, value ?? ""); }

    private bool _includeStill;
    /// <summary>Off, an account with nothing on it in the period is left out by the query; on, it is here too.</summary>
    public bool IncludeStill
    {
        get => _includeStill;
        // A new list is fetched only when the value really changes, so setting the same value
        // again costs no query.
        set { if (Set(ref _includeStill, value)) Attempt(Load); }
    }

    private System.Collections.Generic.IReadOnlyList<AccountMovementRowView> _rows = System.Array.Empty<AccountMovementRowView>();
    public System.Collections.Generic.IReadOnlyList<AccountMovementRowView> Rows { get => _rows; private set => Set(ref _rows, value); }

    private string _summary = "";
    /// <summary>Names the line count, the two rails and — when they disagree — says the period does not balance.</summary>
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    private void Load()
    {
        var decimals = _s.Currency.Decimals;
        AccountMovementReport report = _s.Queries.AccountMovements(
            _s.Currency.Code, VoucherText.OptionalDate(FromText), VoucherText.OptionalDate(ToText), IncludeStill);
        // Opening and closing are written by Side, a signed balance that may land on either rail;
        // debit and credit are plain totals.
        Rows = report.Rows.Select(r => new AccountMovementRowView(
            Display.Isolate(r.Code),
            Names.Account(_s, r.Code, r.Name),
            VoucherText.Side(r.Opening, decimals),
            VoucherText.Total(r.Debit, decimals),
            VoucherText.Total(r.Credit, decimals),
            VoucherText.Side(r.Closing, decimals))).ToList();
        // An empty report gets its own text rather than a summary reading zero lines with two zero
        // totals.
        Summary = report.Rows.Count == 0
            ? Texts.Get("Balances.Empty")
            : Texts.Format(report.IsBalanced ? "Balances.Summary" : "Balances.Unbalanced",
                report.Rows.Count, VoucherText.Total(report.TotalDebit, decimals), VoucherText.Total(report.TotalCredit, decimals));
    }
}
