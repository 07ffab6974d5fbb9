/*
 * Lets a user pay an author an advance and see the author's earlier advances. Choosing an author
 * reloads both the balance line and the list of past advances. Posting sends a payment voucher
 * through the session, then clears the amount and description and reloads the page. The voucher is
 * debited to the account mapped as "Liability.Royalty". If that mapping is absent, loading shows a
 * notice instead of rows and posting throws.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One advance line: a payment to the author that has not yet been settled.</summary>
public sealed record AuthorAdvanceRow(string Number, string Date, string Treasury, string Amount, string Description);

/// <summary>
/// Pays an author an advance. It is posted as an ordinary payment voucher, debited to the
/// liability the mapping resolves for royalties.
/// </summary>
public sealed class AuthorAdvanceViewModel : PageViewModel
{
    private readonly ErpSession _s;
    /// <summary>
    /// Resolved once in the constructor and left null when "Liability.Royalty" is unmapped; Load
    /// and Post both test it before use.
    /// </summary>
    private readonly string? _royaltyAccount;

    private AccountOption? _treasury;
    private string? _author;
    private string _date = "";
    private string _amount = "";
    private string _description = "";
    private string _state = "";
    private IReadOnlyList<AuthorAdvanceRow> _rows = [];

    public AuthorAdvanceViewModel(ErpSession session)
    {
        _s = session;
        _royaltyAccount = session.Kernel.Mapping.IsMapped("Liability.Royalty")
            ? session.Kernel.Mapping.Resolve("Liability.Royalty") : null;

        Authors = PublishingLists.Parties(session, PartyRoles.Author);
        TreasuryAccounts = session.Vouchers.TreasuryAccounts()
            .Select(a => new AccountOption(a.Code, Names.Of(a))).ToList();
        Save = new RelayCommand(() => Attempt(Post));

        DateText = Display.Date(session.Today);
        Treasury = TreasuryAccounts.FirstOrDefault();
        // Assigned through the property rather than the field, after _royaltyAccount is set, so
        // that a change of value runs the first Load for the first author.
        AuthorCode = Authors.FirstOrDefault()?.Value;
    }

    public IReadOnlyList<Choice<string>> Authors { get; }
    public IReadOnlyList<AccountOption> TreasuryAccounts { get; }
    public RelayCommand Save { get; }

    public string Hint => Texts.Get("Pub.Advance.Hint");

    public string DateText { get => _date; set => Set(ref _date, value ?? ""); }
    public string AmountText { get => _amount; set => Set(ref _amount, value ?? ""); }
    public string Description { get => _description; set => Set(ref _description, value ?? ""); }
    public AccountOption? Treasury { get => _treasury; set => Set(ref _treasury, value); }
    public IReadOnlyList<AuthorAdvanceRow> Rows { get => _rows; private set => Set(ref _rows, value); }
    public string StateText { get => _state; private set => Set(ref _state, value); }

    public string? AuthorCode
    {
        get => _author;
        // Load runs only when Set reports that the value actually changed, so picking the same
        // author again does not reload.
        set { if (Set(ref _author, value)) { Attempt(Load); } }
    }

    /// <summary>
    /// Zero prints as a bare "0" instead of going through money formatting.
    /// </summary>
    private string Money(decimal v) => v == 0m ? "0" : Display.Money(v, _s.Currency.Decimals);

    private void Load()
    {
        // Without an author the state line is blank; without a royalty account it shows the
        // missing-account notice. Either way the list empties.
        if (_author is null || _royaltyAccount is null)
        {
            StateText = _royaltyAccount is null ? Texts.Get("Pub.Advance.NoAccount") : "";
            Rows = [];
            return;
        }

        // An author missing from the balance map counts as 0. A positive balance is shown as an
        // overpayment; otherwise the negated balance is shown, e.g. -1500 shows 1500 and 0 shows
        // "0".
        var balance = _s.Queries.PartyBalances(_s.Currency.Code, _royaltyAccount).GetValueOrDefault(_author);
        StateText = balance > 0m
            ? Texts.Format("Pub.Advance.Overpaid", Money(balance))
            : Texts.Format("Pub.Advance.State", Money(-balance));

        var dec = _s.Currency.Decimals;
        // Rows are "PAY" documents that have a journal entry, whose partner matches the author
        // ignoring case, and whose entry debits the royalty account. The treasury shown is the
        // entry's first credit line and the amount is its total debit. Ordering is ordinal and
        // descending, so "9" lists above "10".
        Rows = _s.Kernel.Documents.All
            .Where(x => x.Type.Code == "PAY"
                        && (x.JournalEntryNumber is not null)
                        && string.Equals(x.PartnerId, _author, StringComparison.OrdinalIgnoreCase))
            .Select(x => (Document: x, Entry: _s.Kernel.Ledger.Get(x.JournalEntryNumber!.Value)))
            .Where(p => p.Entry.Lines.Any(l => string.Equals(l.AccountCode, _royaltyAccount, StringComparison.OrdinalIgnoreCase)
                                               && l.Side == Side.Debit))
            .OrderByDescending(p => p.Document.Number, StringComparer.Ordinal)
            .Select(p => new AuthorAdvanceRow(
                Display.Isolate(p.Document.Number ?? ""), Display.Date(p.Document.Date),
                Names.Of(_s.Kernel.Chart.Get(p.Entry.Lines.First(l => l.Side == Side.Credit).AccountCode)),
                Display.Money(p.Entry.TotalDebit, dec), DataText.Of(p.Entry.Description)))
            .ToList();
    }

    private void Post()
    {
        if (_author is not { } author) { throw new DomainException(Texts.Get("Pub.AuthorRequired")); }
        if (_royaltyAccount is null) { throw new DomainException(Texts.Get("Pub.Advance.NoAccount")); }
        // Amount text that fails to parse, or parses to zero or less, is rejected before anything
        // is posted.
        if (!VoucherText.TryAmount(AmountText, out var amount) || amount <= 0m)
        {
            throw new DomainException(Texts.Get("Voucher.AmountInvalid"));
        }

        // A blank description is replaced by generated text that names the author.
        var description = string.IsNullOrWhiteSpace(Description)
            ? Texts.Format("Pub.Advance.Description", VoucherText.PartyName(_s, author))
            : Description;

        // With no treasury selected, an empty account code is passed on to the payment.
        var (doc, entry) = SessionCommands.Do(_s, _s.Vouchers.Payment, new CashVoucher(
            VoucherText.Date(DateText),
            Treasury?.Code ?? "",
            _royaltyAccount,          // debit the liability, not an expense
            author,
            amount,
            description));

        Info = Texts.Format("Voucher.Posted", doc.Number!, entry.Number);
        // Date and treasury are kept for the next advance; only amount and description are cleared
        // before the list reloads.
        AmountText = "";
        Description = "";
        Load();
    }
}
