using System.Collections.ObjectModel;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// One editable row of a journal voucher.
/// </summary>
/// <remarks>
/// Kept as a view model of its own so the screen can add and remove lines,
/// re-total as the operator types, and mark which lines need a party.
/// </remarks>
public sealed class JournalVoucherLine : ObservableObject
{
    private readonly JournalLinesViewModel _owner;
    private AccountOption? _account;
    private Choice<string> _party;
    private string _debit = "", _credit = "", _note = "";

    internal JournalVoucherLine(JournalLinesViewModel owner)
    {
        _owner = owner;
        // A new line starts with the first party choice, which means none.
        _party = owner.Parties[0];
        Remove = new RelayCommand(() => owner.RemoveLine(this));
    }

    public RelayCommand Remove { get; }

    /// <summary>The line number, 1-based, kept in step with the grid.</summary>
    public int LineNo => _owner.Lines.IndexOf(this) + 1;

    internal void Renumber() => Raise(nameof(LineNo));

    public IReadOnlyList<AccountOption> Accounts => _owner.Accounts;
    public IReadOnlyList<Choice<string>> Parties => _owner.Parties;

    public AccountOption? Account
    {
        get => _account;
        set
        {
            if (!Set(ref _account, value)) return;
            // Raised before the party reset so the grid's party column is enabled or disabled to
            // match the new account.
            Raise(nameof(IsPartyAccount));
            // A non-party account carries no party; keep that invariant here rather
            // than asking the poster to accept a tag it will then ignore.
            if (!IsPartyAccount) Party = _owner.Parties[0];
        }
    }

    /// <summary>True when the chosen account is a party account.</summary>
    public bool IsPartyAccount => _account is not null && _owner.IsPartyAccount(_account.Code);

    /// <summary>
    /// The counterpart on this line. The first choice means none — the account
    /// is not a party account, or the operator has not said.
    /// </summary>
    public Choice<string> Party { get => _party; set => Set(ref _party, value ?? _owner.Parties[0]); }

    /// <summary>
    /// Only a real change re-totals, keeping typing cheap and avoiding loops with the totals.
    /// </summary>
    public string DebitText { get => _debit; set { if (Set(ref _debit, value ?? "")) _owner.Recalculate(); } }
    public string CreditText { get => _credit; set { if (Set(ref _credit, value ?? "")) _owner.Recalculate(); } }
    public string Note { get => _note; set => Set(ref _note, value ?? ""); }

    /// <summary>
    /// The note and party are ignored here, so a line with only a note counts as empty and is
    /// dropped on posting.
    /// </summary>
    internal bool IsEmpty => _account is null && _debit.Trim().Length == 0 && _credit.Trim().Length == 0;
}

/// <summary>
/// The shared shape of the Journal Voucher and the Opening Entry.
/// </summary>
/// <remarks>
/// They are the same document with the same form; only the command that commits
/// it differs. Everything that would otherwise be written twice is here.
/// </remarks>
public abstract class JournalLinesViewModel : PageViewModel, IPostingForm
{
    protected readonly ErpSession _s;
    private bool _balanced;

    public ObservableCollection<JournalVoucherLine> Lines { get; } = [];

    protected JournalLinesViewModel(ErpSession session)
    {
        _s = session;

        // Every account can be a line: a voucher may put an expense against a
        // cash account as naturally as against a customer.
        Accounts = session.Kernel.Chart.All.Where(a => a.IsPostable)
                          .OrderBy(a => a.Code, StringComparer.Ordinal)
                          .Select(a => new AccountOption(a.Code, Names.Of(a)))
                          .ToList();

        Parties = VoucherText.PartyChoices(session, true);

        // The lambda discards the line that Add returns.
        AddLine = new RelayCommand(() => Add());
        Save = new RelayCommand(() => Attempt(Post));
        New = new RelayCommand(() => { Error = null; Info = null; Clear(); });
        PrintLast = new RelayCommand(() =>
        {
            if (LastDocumentId is null) { Error = Texts.Get("Print.NothingYet"); return; }
            this.PrintDocument(_s, () => PrintBuilder.Voucher(_s, LastDocumentId!), false);
        });

        // Clear runs in the base constructor, before any derived constructor body; a subclass
        // default such as the opening narration must be set after it.
        Clear();
    }

    public IReadOnlyList<AccountOption> Accounts { get; }
    public IReadOnlyList<Choice<string>> Parties { get; }

    public RelayCommand AddLine { get; }
    public RelayCommand Save { get; }
    public RelayCommand New { get; }
    public RelayCommand PrintLast { get; }

    /// <summary>The last posted document, printed by <see cref="PrintLast"/>.</summary>
    public string? LastDocumentId { get; private set; }

    public string DateText { get => _date; set => Set(ref _date, value ?? ""); }
    public string Description { get => _description; set => Set(ref _description, value ?? ""); }

    public string TotalDebit { get => _totalDebit; private set => Set(ref _totalDebit, value); }
    public string TotalCredit { get => _totalCredit; private set => Set(ref _totalCredit, value); }
    public string Difference { get => _difference; private set => Set(ref _difference, value); }
    public bool IsBalanced { get => _balanced; private set => Set(ref _balanced, value); }

    internal bool IsPartyAccount(string code) => _s.Posting.IsPartyAccount(code);

    public JournalVoucherLine Add()
    {
        var line = new JournalVoucherLine(this);
        Lines.Add(line);
        // Raised after the add so the new line shows its index; existing lines keep theirs since
        // appending does not shift them.
        line.Renumber();
        return line;
    }

    internal void RemoveLine(JournalVoucherLine line)
    {
        // Below two lines the remove is silently ignored.
        if (Lines.Count <= 2) return;          // a voucher is at least two lines
        Lines.Remove(line);
        // Every remaining line is renumbered because removing shifts the indexes of all later
        // lines.
        foreach (var l in Lines) l.Renumber();
        Recalculate();
    }

    /// <summary>Running totals, so the operator sees the difference before posting.</summary>
    internal void Recalculate()
    {
        decimal debit = 0, credit = 0;
        var valid = true;
        foreach (var l in Lines)
        {
            // A single & so both amounts are parsed and summed even when the first fails; invalid
            // text still adds whatever TryAmount outputs.
            var ok = VoucherText.TryAmount(l.DebitText, out var d) & VoucherText.TryAmount(l.CreditText, out var c);
            valid &= ok;
            debit += d;
            credit += c;
        }

        var decimals = _s.Currency.Decimals;
        TotalDebit = VoucherText.Total(debit, decimals);
        TotalCredit = VoucherText.Total(credit, decimals);

        // Balanced needs a positive total, so an all-blank grid of 0 = 0 cannot be posted as
        // balanced. Debit 150 against credit 100 gives a difference of 50.
        IsBalanced = valid && debit == credit && debit > 0;
        Difference = !valid ? Texts.Get("JV.AmountsInvalid")
                   : debit == credit ? (debit == 0 ? "" : Texts.Get("JV.Balanced"))
                   : Texts.Format("JV.Difference", Display.Money(Math.Abs(debit - credit), decimals));
    }

    private void Clear()
    {
        DateText = Display.Date(_s.Today);
        Description = "";
        Lines.Clear();
        Add();
        Add();
        Recalculate();
    }

    protected JournalVoucher Collect()
    {
        var date = VoucherText.Date(DateText);
        var lines = new List<VoucherLine>();

        // Empty lines are skipped, so the two default lines need not both be filled.
        foreach (var l in Lines.Where(l => !l.IsEmpty))
        {
            if (!VoucherText.TryAmount(l.DebitText, out var debit) ||
                !VoucherText.TryAmount(l.CreditText, out var credit))
                throw new DomainException(Texts.Format("JV.LineAmountInvalid", l.LineNo));

            lines.Add(new VoucherLine(l.Account?.Code ?? "", debit, credit,
                l.Party?.Value, string.IsNullOrWhiteSpace(l.Note) ? null : l.Note));
        }

        return new JournalVoucher(date, Description, lines);
    }

    /// <summary>Fills the grid from an entry already in the books.</summary>
    protected void Show(JournalEntry entry)
    {
        var d = _s.Currency.Decimals;
        DateText = Display.Date(entry.Date);
        Description = entry.Description;
        // The grid is cleared without the two-line minimum; Add then creates one line per entry
        // line.
        Lines.Clear();

        foreach (var l in entry.Lines)
        {
            var line = Add();
            line.Account = Accounts.FirstOrDefault(a => a.Code == l.AccountCode);
            // A party code that is no longer offered falls back to none instead of leaving a null
            // choice.
            line.Party = Parties.FirstOrDefault(p => p.Value == l.PartyCode) ?? Parties[0];
            line.DebitText = l.Side == Side.Debit ? VoucherText.Total(l.Amount.Amount, d) : "";
            line.CreditText = l.Side == Side.Credit ? VoucherText.Total(l.Amount.Amount, d) : "";
            // A line note equal to the entry narration is shown blank, since it only repeats the
            // header.
            line.Note = l.Description == entry.Description ? "" : l.Description ?? "";
        }

        Recalculate();
    }

    protected virtual void Post()
    {
        var (doc, entry) = Commit(Collect());
        // Clear runs before LastDocumentId is set, and Commit before both, so a failed commit
        // keeps the form and the last printable document unchanged.
        Clear();
        LastDocumentId = doc.Id;
        Info = Texts.Format("Voucher.Posted", doc.Number, entry.Number);
    }

    protected abstract (Document, JournalEntry) Commit(JournalVoucher jv);
    private string _date = "", _description = "", _totalDebit = "0", _totalCredit = "0", _difference = "";
}

/// <summary>Journal Voucher.</summary>
public sealed class JournalVoucherViewModel(ErpSession session) : JournalLinesViewModel(session)
{
    protected override (Document, JournalEntry) Commit(JournalVoucher jv)
        => SessionCommands.Do(_s, _s.Vouchers.Journal, jv);
}
