using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One row of the chart tree.</summary>
/// <param name="Debit">The balance formatted as a debit side.</param>
public sealed record AccountRowView(
    string Code, string Name, int Depth, string TypeText,
    string Debit, string Credit, bool IsGroup)
{
    /// <summary>The name indented by the account's depth, so the tree reads at a glance.</summary>
    public string IndentedName => string.Concat(Enumerable.Repeat("\u2003\u2003", Depth)) + Name;
}

/// <summary>
/// The chart of accounts with balances. It calculates no figure itself:
/// balances come from the ledger query.
/// </summary>
public sealed class AccountsViewModel : PageViewModel
{
    private AccountRowView? _selected;

    public AccountsViewModel(ErpSession session)
    {
        // Only an administrator gets a plan; everyone else gets null, which turns off the command
        // and leaves the hint empty.
        ChartArrangementPlan? plan = session.CurrentUser?.IsAdmin == true
            ? session.Charts.Plan() : null;
        CanArrange = plan is not null;
        ArrangeHint = plan is null ? ""
            : Texts.Format("Accounts.ArrangeHint", Display.Isolate(plan.CostGroup),
                Display.Isolate(plan.OperatingGroup), Display.Isolate(plan.AdminRoot), plan.Moved);
        Arrange = new RelayCommand(() => Attempt(() =>
        {
            // The arrangement goes through SessionCommands rather than being called directly, and
            // its result supplies the count reported to the user.
            var result = SessionCommands.Do(session, session.Charts.ArrangeCostGroups);
            Arranged?.Invoke(Texts.Format("Accounts.Arranged", result.Moved));
        }));
        ChartOfAccounts chart = session.Kernel.Chart;
        int d = session.Currency.Decimals;
        IReadOnlyList<AccountBalanceRow> figures =
            session.Queries.ChartWithBalances(session.Currency.Code);
        // Top-level accounts have no parent, so they are keyed under the empty string, which is
        // where Gather starts.
        ILookup<string, AccountBalanceRow> byParent = figures
            .ToLookup(r => r.ParentCode ?? "");

        var ordered = new List<AccountBalanceRow>();
        // A depth-first walk puts every account directly after its parent and before the next
        // sibling. Siblings are sorted by ordinal code, so "10" comes before "2".
        void Gather(string parent)
        {
            foreach (AccountBalanceRow r in byParent[parent].OrderBy(r => r.Code, StringComparer.Ordinal))
            {
                ordered.Add(r);
                Gather(r.Code);
            }
        }
        // A row whose parent code is not among the fetched rows is never reached and never shown.
        Gather("");

        // Depth is found by walking up the chart, not the fetched rows, with one step per
        // ancestor. For example, a parent whose own parent is null gives depth 1.
        int DepthOf(string? parent) => parent is null ? 0 : 1 + DepthOf(chart.Get(parent).ParentCode);

        // An account that cannot take postings is shown as a group row.
        Rows = ordered.Select(r => new AccountRowView(
            r.Code, Names.Account(session, r.Code, r.Name), DepthOf(r.ParentCode),
            Texts.Get("AccountType." + r.Type),
            Display.Money(r.Debit, d), Display.Money(r.Credit, d),
            !r.IsPostable)).ToList();

        Hint = Texts.Format("Accounts.Hint", session.Currency.Code);
        OpenSelected = new RelayCommand(() =>
        {
            if (Selected is { } row) OpenAccount?.Invoke(row.Code);
        });
    }

    /// <summary>The whole tree, each account under its parent.</summary>
    public IReadOnlyList<AccountRowView> Rows { get; }

    /// <summary>The highlighted row.</summary>
    public AccountRowView? Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    /// <summary>Opens the account behind <see cref="Selected"/>.</summary>
    public RelayCommand OpenSelected { get; }

    /// <summary>Invoked to open an account, whichever row was chosen.</summary>
    public Action<string>? OpenAccount { get; set; }

    /// <summary>What the balances mean.</summary>
    public string Hint { get; }

    /// <summary>The command is offered to none but an administrator.</summary>
    public bool CanArrange { get; }

    /// <summary>How the arrangement will come about, stated before the user asks for it.</summary>
    public string ArrangeHint { get; }

    /// <summary>Regroups the cost accounts.</summary>
    public RelayCommand Arrange { get; }

    /// <summary>Invoked with a note of what the arrangement did.</summary>
    public Action<string>? Arranged { get; set; }

    /// <summary>Shows the given note in place of the ordinary one.</summary>
    public void Tell(string info) => Info = info;
}
