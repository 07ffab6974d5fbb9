/*
 * Lists parties with their balances in the session currency and shows the selected party's ledger
 * statement, optionally limited to a From/To date range. The constructor builds the party list
 * once, including a balance snapshot, then wires the commands. Its last step assigns Selected, and
 * that assignment loads the first statement. After that, choosing a different party reloads Rows,
 * Heading and Summary through Load, while date edits take effect only on Refresh or a new
 * selection. Opening and printing act on the current selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One row of the statement (AR, AP, or a party's full ledger).</summary>
public sealed record StatementRowView(long Number, string Date, string Document,
    string Account, string Description, string Debit, string Credit, string Balance);

/// <summary>
/// Party statement — used for AR (customers), AP (suppliers) and the party ledger.
/// One party's history with its running balance — every row drills into the voucher.
/// </summary>
public sealed class PartyStatementViewModel : PageViewModel
{
    /// <summary>
    /// Fixes the order of the joined role labels regardless of flag values, so a party that is both
    /// Author and Customer shows Customer first, then Author.
    /// </summary>
    private static readonly PartyRoles[] RoleOrder = { PartyRoles.Customer, PartyRoles.Supplier, PartyRoles.Author };

    private readonly ErpSession _s;
    private PartyBalanceRow? _selected;
    private IReadOnlyList<StatementRowView> _rows = Array.Empty<StatementRowView>();
    private string _from = "", _to = "", _summary = "", _heading = "";

    public PartyStatementViewModel(ErpSession session, PartyRoles? focus)
    {
        _s = session;
        Focus = focus;
        int d = session.Currency.Decimals;
        var balances = session.Queries.PartyBalances(session.Currency.Code, null);

        // A null focus keeps every party. Otherwise a party is kept only if its Roles include the
        // focused flag. Balances come from the snapshot taken above and are not recomputed later.
        Parties = session.Kernel.Parties.All
            .Where(p => focus is { } role ? p.Roles.HasFlag(role) : true)
            .OrderBy(p => p.Code, StringComparer.Ordinal)
            .Select(p => new PartyBalanceRow(p.Code, Names.Of(p),
                string.Join(Texts.ListSeparator, RoleOrder
                    .Where(r => p.Roles.HasFlag(r)).Select(r => Texts.Get("Role." + r))),
                VoucherText.Side(balances.GetValueOrDefault(p.Code), d)))
            .ToList();

        // Refresh reruns only the statement query for the current party and dates. The Parties
        // list and its balances stay as they were built.
        Refresh = new RelayCommand(() => Attempt(Load));
        OpenSelected = new RelayCommand(() =>
        {
            if (SelectedRow is { } r)
                OpenEntry?.Invoke(r.Number);
        });
        PrintStatement = new RelayCommand(() =>
        {
            if (_selected is null) { Error = Texts.Get("Print.ChooseRow"); return; }
            // The statement is built with the current _selected code and with the From/To texts
            // parsed at print time, not with the dates of the last load.
            PrintDocument(_s, () => PrintBuilder.Statement(_s, _selected.Code,
                VoucherText.OptionalDate(FromText), VoucherText.OptionalDate(ToText)), false);
        });
        // First party in the focused list that has movement; fall back to the first party.
        Selected = Parties.FirstOrDefault(p => balances.GetValueOrDefault(p.Code) != 0) ?? Parties.FirstOrDefault();
    }

    /// <summary>Which ledger this shows — <see langword="null"/> for every party.</summary>
    public PartyRoles? Focus { get; }

    public string Title => Texts.Get("Statement.Title." + (Focus?.ToString() ?? "All"));

    public IReadOnlyList<PartyBalanceRow> Parties { get; }
    public RelayCommand Refresh { get; }
    public RelayCommand PrintStatement { get; }

    public PartyBalanceRow? Selected
    {
        get => _selected;
        set
        {
            // Load runs only when Set reports a change to a non-null party. Clearing the selection
            // leaves the previous rows showing.
            if (Set(ref _selected, value) && value is not null)
                Attempt(Load);
        }
    }

    public string FromText
    {
        get => _from;
        // A null from the view is stored as an empty string. Changing the date alone does not
        // reload the statement.
        set => Set(ref _from, value ?? "");
    }

    public string ToText
    {
        get => _to;
        set => Set(ref _to, value ?? "");
    }

    public IReadOnlyList<StatementRowView> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    public StatementRowView? SelectedRow { get; set; }
    public RelayCommand OpenSelected { get; }
    public Action<long>? OpenEntry { get; set; }

    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    public string Heading
    {
        get => _heading;
        private set => Set(ref _heading, value);
    }

    private void Load()
    {
        if (_selected is null)
            return;
        // The dates are re-read from the text fields on every load, so an edited range applies on
        // the next Refresh or party change.
        var from = VoucherText.OptionalDate(FromText);
        var to = VoucherText.OptionalDate(ToText);
        int d = _s.Currency.Decimals;
        var statement = _s.Queries.PartyStatement(_selected.Code, _s.Currency.Code, from, to);

        Heading = Texts.Format("Statement.Heading", _selected.Code, _selected.Name);
        // The account column joins the account code with its chart name. Balance uses the same
        // debit/credit side format as the summary.
        Rows = statement.Rows.Select(r => new StatementRowView(r.EntryNumber,
            Display.Date(r.Date), r.DocumentNumber ?? "",
            r.AccountCode + " — " + Names.Of(_s.Kernel.Chart.Get(r.AccountCode)),
            DataText.Of(r.Description),
            Display.Money(r.Debit, d), Display.Money(r.Credit, d),
            VoucherText.Side(r.Balance, d))).ToList();
        // Summary shows the opening balance, the period's debit and credit totals, and the closing
        // balance.
        Summary = Texts.Format("Statement.Summary", VoucherText.Side(statement.Opening, d),
            VoucherText.Total(statement.TotalDebit, d), VoucherText.Total(statement.TotalCredit, d),
            VoucherText.Side(statement.Closing, d));
    }
}
