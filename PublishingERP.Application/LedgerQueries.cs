using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// Read-only reports over the ledger and chart (trial balance, ledger, income
/// statement, balance sheet), computed on demand from the journal entries:
/// balances are a projection, no materialised balance store is kept.
/// </summary>
public sealed class LedgerQueries
{
    private readonly ChartOfAccounts _chart;
    private readonly Ledger _ledger;

    public LedgerQueries(ChartOfAccounts chart, Ledger ledger)
    {
        _chart = chart;
        _ledger = ledger;
    }

    /// <summary>Debit-positive balance per account code, for one currency, up to <paramref name="asOf"/>.</summary>
    private Dictionary<string, decimal> Balances(string currency, DateOnly? asOf) =>
        Balances(currency, null, asOf);

    /// <summary>
    /// Debit-positive balance per account code over the entry SPAN [from..asOf]
    /// (movement, not cumulative; <c>from</c> null = from inception).
    /// </summary>
    private Dictionary<string, decimal> Balances(string currency, DateOnly? from, DateOnly? asOf)
    {
        // Account codes are matched case-insensitively here. The chart lookups below must use the
        // same comparer, or a code posted in different case would miss its account.
        var own = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (JournalEntry e in _ledger.Entries)
        {
            if (!string.Equals(e.Currency, currency, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Both bounds are inclusive. When from is set, the result is the movement within the
            // span, not a cumulative balance. Because IncomeStatement passes from, its figures
            // cover the period only.
            if (from is { } f && e.Date < f)
            {
                continue;
            }
            if (asOf is { } d && e.Date > d)
            {
                continue;
            }
            foreach (JournalLine line in e.Lines)
            {
                own.TryGetValue(line.AccountCode, out decimal balance);
                // Signed is taken to be debit-positive, per the summary above. A debit of 50 and a
                // credit of 20 on the same account net to 30.
                own[line.AccountCode] = balance + line.Signed;
            }
        }
        return own;
    }

    /// <summary>
    /// A positive net fills only Debit and a negative net fills only Credit, so each row has at
    /// most one non-zero side. A net of −40 gives Debit 0 and Credit 40.
    /// </summary>
    private static AccountBalanceRow Row(Account a, decimal net) =>
        new(a.Code, a.Name, a.Type, a.IsPostable, a.ParentCode,
            Debit: net > 0 ? net : 0m, Credit: net < 0 ? -net : 0m);

    /// <summary>
    /// The chart WITH balances for a read-only display (the UI's account browser
    /// grid); a group's balance is the subtree sum — the trial balance's aggregation.
    /// </summary>
    public IReadOnlyList<AccountBalanceRow> ChartWithBalances(string currency, DateOnly? asOf = null)
    {
        Dictionary<string, decimal> own = Balances(currency, asOf);
        ILookup<string?, Account> children =
            _chart.All.Where(a => a.ParentCode is not null)
                      .ToLookup(a => a.ParentCode, StringComparer.OrdinalIgnoreCase);

        // The subtree sum recurses with no cycle guard, so the chart's parent links must form a
        // tree.
        decimal Native(Account a) =>
            (own.TryGetValue(a.Code, out decimal b) ? b : 0m) + children[a.Code].Sum(Native);

        // Codes are sorted with ordinal comparison, so the order follows character codes, not
        // culture rules.
        return _chart.All.OrderBy(a => a.Code, StringComparer.Ordinal)
            .Select(a => Row(a, Native(a))).ToList();
    }

    /// <summary>The postable accounts with their balances; zero rows only on request.</summary>
    public TrialBalanceReport TrialBalance(string currency, DateOnly? asOf = null, bool includeZero = false)
    {
        Dictionary<string, decimal> own = Balances(currency, asOf);
        var rows = _chart.All.Where(a => a.IsPostable).OrderBy(a => a.Code, StringComparer.Ordinal)
            .Select(a => Row(a, own.TryGetValue(a.Code, out decimal n) ? n : 0m))
            .Where(r => includeZero || r.Net != 0).ToList();
        // Debit and credit totals come from the rows. They match only when the posted entries
        // balance in this currency.
        return new TrialBalanceReport(
            currency.ToUpperInvariant(), asOf, rows,
            rows.Sum(r => r.Debit), rows.Sum(r => r.Credit));
    }

    /// <summary>
    /// Per postable account: the opening balance before <paramref name="from"/> and the
    /// debit and credit movements up to <paramref name="to"/>; still accounts only on request.
    /// </summary>
    public AccountMovementReport AccountMovements(
        string currency, DateOnly? from = null, DateOnly? to = null, bool includeStill = false)
    {
        var opening = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var debit = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var credit = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

        void Acc(Dictionary<string, decimal> bucket, string code, decimal value)
        {
            bucket.TryGetValue(code, out decimal v);
            bucket[code] = v + value;
        }

        foreach (JournalEntry e in _ledger.Entries)
        {
            if (!string.Equals(e.Currency, currency, StringComparison.OrdinalIgnoreCase)
                || (to is { } t && e.Date > t))
            {
                continue;
            }
            // Lines before from go into the opening as a signed net. Lines from then on are split
            // by side into gross debit and credit totals. For example, a debit of 100 and a credit
            // of 30 before the period give an opening of 70, while the same lines inside the
            // period give debit 100 and credit 30.
            bool beforeFrom = from is { } f && e.Date < f;
            foreach (JournalLine line in e.Lines)
            {
                if (beforeFrom)
                {
                    Acc(opening, line.AccountCode, line.Signed);
                }
                else
                {
                    // The gross movement uses Amount.Amount, not Signed, so both buckets stay
                    // non-negative.
                    Acc(line.Side == Side.Debit ? debit : credit, line.AccountCode, line.Amount.Amount);
                }
            }
        }

        var rows = _chart.All.Where(a => a.IsPostable).OrderBy(a => a.Code, StringComparer.Ordinal)
            .Select(a => new AccountMovementRow(
                a.Code, a.Name, a.Type,
                opening.GetValueOrDefault(a.Code), debit.GetValueOrDefault(a.Code), credit.GetValueOrDefault(a.Code)))
            .Where(r => includeStill || r.Opening != 0 || r.Moved).ToList();
        return new AccountMovementReport(currency.ToUpperInvariant(), from, to, rows);
    }

    /// <summary>
    /// Entries, newest first — the bookkeeper's journal browse. Optionally limited to
    /// the <paramref name="from"/>..<paramref name="to"/> date span (none = the whole ledger).
    /// </summary>
    public IReadOnlyList<JournalEntryRow> Journal(DateOnly? from = null, DateOnly? to = null) =>
        _ledger.All
            .Where(e => (from is null || e.Date >= from) && (to is null || e.Date <= to))
            .OrderByDescending(e => e.Number)
            .Select(e => new JournalEntryRow(
                e.Number, e.Date, e.DocumentNumber, e.Description, e.Currency, e.TotalDebit,
                e.Posted.UserId, e.Posted.AtUtc,
                e.ReversalOfEntryNumber, e.ReversedByEntryNumber, e.IsCancelled, e.Revision))
            .ToList();

    /// <summary>
    /// An account's lines in one currency (voucher detail), with running balance.
    /// With <paramref name="includeCancelled"/>, cancelled entries stay in the list but
    /// contribute no movement, so the running balance follows the authoritative
    /// balance; a cancelled opening entry contributes nothing.
    /// </summary>
    public (decimal Opening, IReadOnlyList<LedgerRow> Lines) AccountLedger(
        string accountCode, string currency, DateOnly? from = null, DateOnly? to = null,
        bool includeCancelled = false)
    {
        // This call is made only for its lookup of an unknown code; the result is discarded.
        _ = _chart.Get(accountCode); // unknown-code error
        decimal opening = 0m;
        var rows = new List<(JournalEntry E, JournalLine L)>();
        // Entries is used elsewhere and All only when cancelled entries are wanted. These notes
        // take Entries to exclude cancelled entries, which the doc comment implies.
        foreach (JournalEntry e in includeCancelled
            ? _ledger.All
            : _ledger.Entries)
        {
            if (!string.Equals(e.Currency, currency, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Only this account's lines are taken. An entry with several lines on the account adds
            // one row for each.
            foreach (JournalLine line in e.Lines.Where(l =>
                string.Equals(l.AccountCode, accountCode, StringComparison.OrdinalIgnoreCase)))
            {
                if (from is { } f && e.Date < f)
                {
                    // The same rule applies before the period: a cancelled entry in the
                    // brought-forward span leaves the opening unchanged.
                    if (!e.IsCancelled)
                    {
                        opening += line.Signed;
                    }
                    continue;
                }
                if (to is { } t && e.Date > t)
                {
                    continue;
                }
                rows.Add((e, line));
            }
        }

        decimal running = opening;
        var lines = rows
            .OrderBy(m => m.E.Date).ThenBy(m => m.E.Number)
            .Select(m =>
            {
                // Cancelled entries are listed but never move the running balance. Their row shows
                // the same running figure as the row before.
                if (!m.E.IsCancelled)
                {
                    running += m.L.Signed;
                }
                return new LedgerRow(
                    m.E.Number, m.E.Date, m.E.DocumentNumber,
                    // The line's own text when it has one; otherwise the entry's.
                    m.L.Description ?? m.E.Description,
                    m.L.Side == Side.Debit ? m.L.Amount.Amount : 0m,
                    m.L.Side == Side.Credit ? m.L.Amount.Amount : 0m,
                    running, m.E.IsCancelled);
            }).ToList();
        return (opening, lines);
    }

    /// <summary>
    /// The signed lines of a chart section — each group's subtree total in the
    /// report's orientation, so the detail lines sum to the shown total.
    /// </summary>
    private IReadOnlyList<FinancialLine> Section(Dictionary<string, decimal> own, AccountType type, int sign)
    {
        ILookup<string?, Account> children =
            _chart.All.Where(a => a.ParentCode is not null)
                      .ToLookup(a => a.ParentCode, StringComparer.OrdinalIgnoreCase);

        // A group's BALANCE is the sum over its whole subtree — sign 1 under the
        // natural debit orientation, −1 where the section is credit-natured.
        decimal Native(Account a) => (own.TryGetValue(a.Code, out decimal b) ? b : 0m)
            + children[a.Code].Sum(Native);

        var lines = new List<FinancialLine>();
        void Walk(Account a, int depth)
        {
            // Native already sums the subtree, so the group's row equals the sum of its shown
            // children. A child of another type is still counted in that total but is not printed
            // under it.
            decimal value = sign * Native(a);
            // A zero group is pruned with all its children, including any non-zero children whose
            // amounts cancel out.
            if (value != 0) // a zero group holds nothing worth a row
            {
                lines.Add(new FinancialLine(a.Code, a.Name, depth, value, IsGroup: !a.IsPostable));
                foreach (Account c in children[a.Code].Where(c => c.Type == type).OrderBy(c => c.Code, StringComparer.Ordinal))
                {
                    Walk(c, depth + 1);
                }
            }
        }
        // Top-level accounts of this type: a postable one prints as its own row;
        // a group's same-type children print as the top rows.
        foreach (Account a in _chart.All.Where(a => a.Type == type
                && (a.ParentCode is null || _chart.Get(a.ParentCode).Type != type)).OrderBy(a => a.Code, StringComparer.Ordinal))
        {
            if (a.IsPostable)
                Walk(a, 0);
            else
            {
                foreach (Account c in children[a.Code].Where(c => c.Type == type).OrderBy(c => c.Code, StringComparer.Ordinal))
                {
                    Walk(c, 0);
                }
            }
        }
        return lines;
    }

    /// <summary>
    /// Only postable accounts are summed, so posting to a group code would not be counted here.
    /// </summary>
    private decimal SumOf(Dictionary<string, decimal> own, AccountType type) =>
        _chart.All.Where(a => a.IsPostable && a.Type == type)
                  .Sum(a => own.GetValueOrDefault(a.Code));

    /// <summary>
    /// The P&amp;L over the span [from..to]. The COGS and operating-expense blocks are
    /// resolved from the mapping's "COGS" and "Expense.Editorial" accounts: each block
    /// is the subtree of the account's parent group when that group is itself nested
    /// under an expense group. No mapping ⇒ all expenses fall in the generic bucket
    /// and no operating section appears.
    /// </summary>
    public IncomeStatementReport IncomeStatement(
        string currency, DateOnly? from = null, DateOnly? to = null, AccountMapping? mapping = null)
    {
        Dictionary<string, decimal> own = Balances(currency, from, to);
        // Roles are OPT-IN aliases — a mapping lacking "COGS"/"Expense.Editorial"
        // simply yields no such account.
        string? RoleAccount(string role) => mapping is not null && mapping.IsMapped(role)
            ? mapping.Resolve(role) : null;

        string? cogsAccount = RoleAccount("COGS");
        string? operatingAccount = RoleAccount("Expense.Editorial");

        // A role's group is its account's parent, taken only when that parent is
        // itself nested under another group and is an expense account.
        string? GroupOf(string? code)
        {
            string? parent = code is null ? null : _chart.Find(code)?.ParentCode;
            // The parent qualifies only when it has a parent of its own and is an Expense account.
            // A role account sitting directly under a top-level group therefore gives no group,
            // and the role counts by its own account alone.
            return parent is not null && _chart.Find(parent) is { ParentCode: not null, Type: AccountType.Expense } nested
                ? nested.Code : null;
        }

        string? cogsGroup = GroupOf(cogsAccount);
        string? operatingGroup = GroupOf(operatingAccount);
        // When both roles resolve to the same group, the two subtrees would overlap and the same
        // balances would be counted in COGS and in the operating block. Dropping both groups makes
        // COGS fall back to its single account and leaves the operating block empty.
        if (cogsGroup is not null && string.Equals(cogsGroup, operatingGroup, StringComparison.OrdinalIgnoreCase))
        {
            // a shared group: COGS falls back to its own account, no operating block
            cogsGroup = null;
            operatingGroup = null;
        }

        ILookup<string?, Account> under =
            _chart.All.Where(a => a.ParentCode is not null)
                      .ToLookup(a => a.ParentCode, StringComparer.OrdinalIgnoreCase);

        // The postable accounts in a group's subtree (the group itself included when
        // postable); without a group, the single role account alone; neither = empty.
        static HashSet<string> Subtree(ILookup<string?, Account> under, ChartOfAccounts chart, string? group, string? single)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string code)
            {
                if (chart.Find(code) is { IsPostable: true })
                {
                    set.Add(code);
                }
                foreach (Account c in under[code])
                {
                    Add(c.Code);
                }
            }
            if (group is not null)
            {
                Add(group);
            }
            else if (single is not null)
            {
                set.Add(single);
            }
            return set;
        }

        HashSet<string> cogsAccounts = Subtree(under, _chart, cogsGroup, cogsAccount);
        HashSet<string> operatingAccounts = Subtree(under, _chart, operatingGroup, null);

        Dictionary<string, decimal> Pick(Func<string, bool> keep) =>
            own.Where(kv => keep(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value,
                                                       StringComparer.OrdinalIgnoreCase);
        // Overhead = the balances OUTSIDE both role subtrees.
        Dictionary<string, decimal> overhead = Pick(c =>
            !cogsAccounts.Contains(c) && !operatingAccounts.Contains(c));

        return new IncomeStatementReport(
            currency.ToUpperInvariant(), from, to,
            Section(own, AccountType.Revenue, sign: -1), -SumOf(own, AccountType.Revenue),
            cogsAccounts.Sum(c => own.GetValueOrDefault(c)),
            Section(overhead, AccountType.Expense, sign: 1), SumOf(own, AccountType.Expense),
            // A Gross profit subtotal whenever a COGS account is mapped.
            HasCogs: cogsAccount is not null,
            // The operating block without its group's own row, one level shallower.
            OperatingCosts: Section(
                Pick(operatingAccounts.Contains),
                AccountType.Expense, sign: 1)
                .Where(l => !string.Equals(l.Code, operatingGroup, StringComparison.OrdinalIgnoreCase))
                .Select(l => l with { Depth = Math.Max(0, l.Depth - 1) })
                .ToList(),
            operatingAccounts.Sum(c => own.GetValueOrDefault(c)),
            // true only when the operating block was actually resolved from the chart —
            // otherwise its balance sits in the generic expense bucket above.
            HasOperatingCosts: operatingGroup is not null);
    }

    /// <summary>The Balance Sheet — the same own-balances, orientation flipped (assets +, liabilities/equity −).</summary>
    public BalanceSheetReport BalanceSheet(string currency, DateOnly? asOf = null)
    {
        Dictionary<string, decimal> own = Balances(currency, asOf);
        // The net result is income minus expense in the report's orientation. Income is
        // credit-natured, so its debit-positive sum is negated.
        decimal net = -SumOf(own, AccountType.Revenue) - SumOf(own, AccountType.Expense);
        return new BalanceSheetReport(
            currency.ToUpperInvariant(), asOf,
            Section(own, AccountType.Asset, sign: 1), SumOf(own, AccountType.Asset),
            Section(own, AccountType.Liability, sign: -1), -SumOf(own, AccountType.Liability),
            Section(own, AccountType.Equity, sign: -1), -SumOf(own, AccountType.Equity),
            PeriodResult: net);
    }

    /// <summary>The own balance on a roled account (0 when the role is unset/unmapped) — the dashboard's tile money.</summary>
    public decimal RoleBalance(AccountMapping mapping, string role, string currency) =>
        mapping.IsMapped(role)
            ? Balances(currency, null).GetValueOrDefault(mapping.Resolve(role))
            : 0m;

    /// <summary>One journal entry's lines, for the journal detail view.</summary>
    public IReadOnlyList<JournalLineRow> Lines(long entryNumber) =>
        _ledger.Get(entryNumber).Lines
            .Select((l, i) => new JournalLineRow(
                i + 1, l.AccountCode, _chart.Get(l.AccountCode).Name,
                l.Side == Side.Debit ? l.Amount.Amount : 0m,
                l.Side == Side.Credit ? l.Amount.Amount : 0m,
                l.Description, l.PartyCode))
            .ToList();

    /// <summary>
    /// A master's open-items list: the per-party own balance in one currency —
    /// debit-positive, so a receivable is positive and a payable negative.
    /// <c>accountCode</c> narrows the tally to one control account; null keeps
    /// the whole subledger. Zero balances are included.
    /// </summary>
    public IReadOnlyDictionary<string, decimal> PartyBalances(
        string currency, string? accountCode = null)
    {
        // Only lines that carry a party code are counted. Nothing is ever removed, so parties with
        // a zero balance stay in the result.
        var own = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (JournalEntry e in _ledger.Entries)
        {
            if (!string.Equals(e.Currency, currency, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            foreach (JournalLine line in e.Lines.Where(l =>
                l.PartyCode is not null
                && (accountCode is null
                    || string.Equals(l.AccountCode, accountCode, StringComparison.OrdinalIgnoreCase))))
            {
                // The dictionary key is the party code's text from the first line seen for that
                // party, however later lines case it.
                own[line.PartyCode!] = own.GetValueOrDefault(line.PartyCode!) + line.Signed;
            }
        }
        return own;
    }

    /// <summary>
    /// One party's open-items statement: the BALANCE before <paramref name="from"/>
    /// (brought forward) plus every posting involving the party in the period, each
    /// with its running balance (from null = the party's whole ledger).
    /// </summary>
    public PartyStatement PartyStatement(
        string partyCode, string currency, DateOnly? from = null, DateOnly? to = null)
    {
        // B/F: every posting involving the party strictly BEFORE the period.
        decimal broughtForward = 0m;
        var rows = new List<(JournalEntry E, JournalLine L)>();
        foreach (JournalEntry e in _ledger.Entries)
        {
            if (!string.Equals(e.Currency, currency, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            foreach (JournalLine line in e.Lines.Where(l =>
                string.Equals(l.PartyCode, partyCode, StringComparison.OrdinalIgnoreCase)))
            {
                // Brought forward includes every posting strictly before from, on any account that
                // carries this party.
                if (from is { } f && e.Date < f)
                {
                    broughtForward += line.Signed;
                    continue;
                }
                if (to is { } t && e.Date > t)
                {
                    continue;
                }
                rows.Add((e, line));
            }
        }

        decimal running = broughtForward;
        var trail = rows.OrderBy(m => m.E.Date).ThenBy(m => m.E.Number)
            .Select(m =>
            {
                running += m.L.Signed;
                return new PartyStatementRow(
                    m.E.Number, m.E.Date, m.E.DocumentNumber, m.L.AccountCode,
                    m.L.Description ?? m.E.Description,
                    m.L.Side == Side.Debit ? m.L.Amount.Amount : 0m,
                    m.L.Side == Side.Credit ? m.L.Amount.Amount : 0m,
                    running);
            }).ToList();
        // The period totals exclude brought forward. The last row's running balance equals brought
        // forward plus debits minus credits.
        return new PartyStatement(
            partyCode, broughtForward, trail,
            trail.Sum(r => r.Debit), trail.Sum(r => r.Credit));
    }
}
