/*
 * Shows the postings of one postable chart account in the session currency. The constructor builds
 * the account list and picks a starting account. Each assignment to Account reloads Rows and
 * Summary through Load. OpenSelected hands the selected row's entry number to whatever delegate
 * has been assigned to OpenEntry.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;


public sealed class LedgerViewModel : PageViewModel
{
    private readonly ErpSession _session; private AccountOption _account = null!;
    private IReadOnlyList<LedgerRowView> _rows = []; private string _summary = "";

    public LedgerViewModel(ErpSession session)
    {
        _session = session;
        OpenSelected = new RelayCommand(() => { if (Selected is { } r) OpenEntry?.Invoke(r.Number); });
        // Only postable accounts are offered, in ordinal code order, so codes sort by character
        // value rather than by culture rules.
        Accounts = session.Kernel.Chart.All.Where(a => a.IsPostable).OrderBy(a => a.Code, StringComparer.Ordinal).Select(a => new AccountOption(a.Code, Names.Of(a))).ToList();
        string? cashCode = session.Kernel.Mapping.IsMapped("Cash") ? session.Kernel.Mapping.Resolve("Cash") : null;
        // Falls back to the first account when "Cash" is unmapped or maps to a code not in the
        // list. With no postable accounts, Account stays null and nothing loads.
        Account = Accounts.FirstOrDefault(a => a.Code == cashCode) ?? Accounts.FirstOrDefault()!;
    }

    public IReadOnlyList<AccountOption> Accounts { get; }
    public AccountOption Account
    {
        get => _account;
        set { if (Set(ref _account, value) && value is not null) Load(value); }
    }
    public IReadOnlyList<LedgerRowView> Rows { get => _rows; private set => Set(ref _rows, value); }
    public string Summary { get => _summary; private set => Set(ref _summary, value); }
    public LedgerRowView? Selected { get; set; }
    public RelayCommand OpenSelected { get; }
    public Action<long>? OpenEntry { get; set; }

    /// <summary>
    /// The sign picks the side label: 250 gives the money text of 250 with the debit label, and
    /// -250 gives the same amount with the credit label.
    /// </summary>
    private string SideText(decimal v, int d)
        => v == 0 ? "0" : $"{Display.Money(Math.Abs(v), d)} {Texts.Get(v > 0 ? "Ledger.Dr" : "Ledger.Cr")}";

    private void Load(AccountOption a)
    {
        int d = _session.Currency.Decimals;
        var (_, rows) = _session.Queries.AccountLedger(a.Code, _session.Currency.Code);
        Rows = [.. rows.Select(r => new LedgerRowView(r.EntryNumber, Display.Date(r.Date), r.DocumentNumber ?? "",
            DataText.Of(r.Description), Display.Money(r.Debit, d), Display.Money(r.Credit, d), SideText(r.Balance, d),
            r.IsCancelled ? Texts.Get("Journal.Cancelled") : ""))];
        // Cancelled rows still appear in Rows but are left out of the count and the debit and
        // credit totals.
        var live = rows.Where(r => !r.IsCancelled).ToList();
        // The last row's Balance serves as the closing figure, whether or not that row is
        // cancelled.
        decimal closing = rows.Count == 0 ? 0 : rows[^1].Balance;
        string fmt(decimal v) => v == 0 ? "0" : Display.Money(v, d);
        Summary = Texts.Format("Ledger.Summary", live.Count, fmt(live.Sum(r => r.Debit)), fmt(live.Sum(r => r.Credit)), SideText(closing, d));
    }
}
