/*
 * Runs one cash voucher screen, either for receipts or for payments depending on the kind given.
 * The constructor loads the treasury and party choices, resets the form through Clear and lists
 * the vouchers already posted. Choosing a party rebuilds the counterpart accounts and shows that
 * party's closing balance. Save parses the form text into a CashVoucher and sends it to the
 * receipt or payment command for the kind, then refreshes the list and the balance.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>Receipt Vouchers and Payment Vouchers — common shape too.</summary>
/// <remarks>
/// A voucher is one debit line + one credit line: the treasury on one side, the
/// counterpart on the other. Only the direction and the labels differ; the rest
/// is shared rather than written twice.
/// </remarks>
public sealed class CashVoucherViewModel : PageViewModel, IPostingForm
{
    private readonly ErpSession _s;
    private AccountOption? _treasury, _account;
    /// <summary>
    /// Stays null until Clear assigns the first party choice, so readers use _party?.Value.
    /// </summary>
    private Choice<string> _party;
    private IReadOnlyList<AccountOption> _accounts = [];
    private IReadOnlyList<VoucherRowView> _rows = [];
    /// <summary>
    /// Raw operator text, parsed only when Post runs.
    /// </summary>
    private string _date = "", _amount = "", _description = "", _partyBalance = "";

    public CashVoucherViewModel(ErpSession session, VoucherKind kind)
    {
        _s = session;
        Kind = kind;
        // Built once at construction, so treasury accounts added later appear only on a new
        // instance.
        TreasuryAccounts = session.Vouchers.TreasuryAccounts().Select(a => new AccountOption(a.Code, Names.Of(a))).ToList();
        Parties = VoucherText.PartyChoices(session, true);

        Save = new RelayCommand(() => Attempt(Post));
        New = new RelayCommand(() => { Error = null; Info = null; Clear(); });
        PrintSelected = new RelayCommand(() =>
        {
            // Falls back to the first row, which is the highest document number because LoadRows
            // sorts descending.
            var id = Selected?.DocumentId ?? Rows.FirstOrDefault()?.DocumentId;
            if (id is null) { Error = Texts.Get("Print.ChooseRow"); return; }
            this.PrintDocument(_s, () => PrintBuilder.Voucher(_s, id), false);
        });

        // Clear must run first: it sets the party, which fills Accounts and the balance line.
        Clear();
        LoadRows();
    }

    public VoucherKind Kind { get; }
    private bool IsReceipt => Kind == VoucherKind.Receipt;

    /// <summary>
    /// Keys are built from the enum name, e.g. "Voucher.Title.Receipt".
    /// </summary>
    public string Title => Texts.Get("Voucher.Title." + Kind);
    public string TreasuryLabel => Texts.Get("Voucher.Treasury." + Kind);
    public string CounterLabel => Texts.Get("Voucher.Counter." + Kind);
    public string ListTitle => Texts.Get("Voucher.List." + Kind);

    public RelayCommand Save { get; }
    public RelayCommand New { get; }

    public IReadOnlyList<AccountOption> TreasuryAccounts { get; }
    public IReadOnlyList<Choice<string>> Parties { get; }

    public IReadOnlyList<AccountOption> Accounts
    {
        get => _accounts;
        private set => Set(ref _accounts, value);
    }

    public IReadOnlyList<VoucherRowView> Rows
    {
        get => _rows;
        private set => Set(ref _rows, value);
    }

    public VoucherRowView? Selected { get; set; }
    public RelayCommand PrintSelected { get; }

    public AccountOption? Treasury { get => _treasury; set => Set(ref _treasury, value); }
    public AccountOption? Account { get => _account; set => Set(ref _account, value); }
    public string DateText { get => _date; set => Set(ref _date, value ?? ""); }
    public string AmountText { get => _amount; set => Set(ref _amount, value ?? ""); }
    public string Description { get => _description; set => Set(ref _description, value ?? ""); }
    public string PartyBalance { get => _partyBalance; private set => Set(ref _partyBalance, value); }

    /// <summary>The counterpart party. Changing it re-offers matching accounts.</summary>
    public Choice<string> Party
    {
        get => _party;
        set
        {
            // Set reports a change only for a new value, so reselecting the same party keeps the
            // operator's chosen account.
            if (Set(ref _party, value))
            {
                RebuildAccounts();
                ShowPartyBalance();
            }
        }
    }

    // ----- behaviour -------------------------------------------------------------

    private void RebuildAccounts()
    {
        var partyCode = _party?.Value;
        // A code the kernel cannot find is treated like no party.
        var party = partyCode is null ? null : _s.Kernel.Parties.Find(partyCode);
        var partyAccounts = _s.Posting.PartyAccounts;
        // Used only when there is no party, to keep the default counterpart off a treasury
        // account.
        var treasury = TreasuryAccounts.Select(a => a.Code).ToHashSet();

        // Without a party every postable account that is not a party account is
        // offered; with a party, the party accounts are.
        var accounts = party is null
            ? _s.Kernel.Chart.All.Where(a => a.IsPostable && !partyAccounts.Contains(a.Code))
                                 .OrderBy(a => a.Code, StringComparer.Ordinal).AsEnumerable()
            : _s.Vouchers.PartyAccounts();

        Accounts = accounts.Select(a => new AccountOption(a.Code, Names.Of(a))).ToList();

        // The operator chooses; we only offer the obvious default.
        var suggested = party is null ? null : _s.Vouchers.DefaultPartyAccount(party, IsReceipt);
        // Default order: the kind-specific suggestion for the party, else the first non-treasury
        // account (no party) or the first party account; null if the list is empty.
        Account = Accounts.FirstOrDefault(a => a.Code == suggested)
                  ?? (party is null
                        ? Accounts.FirstOrDefault(a => !treasury.Contains(a.Code))
                        : Accounts.FirstOrDefault());
    }

    private void ShowPartyBalance()
    {
        var code = _party?.Value;
        if (code is null) { PartyBalance = ""; return; }

        var statement = _s.Queries.PartyStatement(code, _s.Currency.Code);
        // The closing balance in the session currency, shown with its debit or credit side.
        PartyBalance = Texts.Format("Voucher.PartyBalance", VoucherText.Side(statement.Closing, _s.Currency.Decimals));
    }

    private void Clear()
    {
        DateText = Display.Date(_s.Today);
        Treasury = TreasuryAccounts.FirstOrDefault();
        Party = Parties[0];
        // Called explicitly because assigning an unchanged Party does not rebuild, so New would
        // otherwise keep the old account.
        RebuildAccounts();
        AmountText = "";
        Description = "";
    }

    private void Post()
    {
        var date = VoucherText.Date(DateText);
        // The trim check exists because blank text passes TryAmount (the journal form sums blank
        // columns), so an empty amount is rejected here.
        if (!VoucherText.TryAmount(AmountText, out var amount) || AmountText.Trim().Length == 0)
            throw new DomainException(Texts.Get("Voucher.AmountInvalid"));

        // A missing treasury or account is passed as an empty code, and a blank description as
        // null, for the voucher command to judge.
        var cv = new CashVoucher(date, Treasury?.Code ?? "", Account?.Code ?? "", _party?.Value,
            amount, string.IsNullOrWhiteSpace(Description) ? null : Description);

        // The same CashVoucher goes to either command; only the kind picks which.
        var (doc, entry) = IsReceipt
            ? SessionCommands.Do(_s, _s.Vouchers.Receipt, cv)
            : SessionCommands.Do(_s, _s.Vouchers.Payment, cv);

        // Date, treasury, party and account stay set for the next voucher; only the amount and
        // description clear.
        Info = Texts.Format("Voucher.Posted", doc.Number, entry.Number);
        AmountText = "";
        Description = "";
        LoadRows();
        ShowPartyBalance();
    }

    private void LoadRows()
    {
        // Document type codes that separate receipts from payments in the shared document store.
        var type = IsReceipt ? "RCV" : "PAY";
        var counterSide = IsReceipt ? Side.Credit : Side.Debit;
        var d = _s.Currency.Decimals;

        // Numbers are compared as ordinal strings, not as numeric values.
        Rows = _s.Kernel.Documents.All
            .Where(x => x.Type.Code == type)
            .OrderByDescending(x => x.Number, StringComparer.Ordinal)
            .Select(x =>
            {
                // Each listed document is expected to carry a journal entry number.
                var entry = _s.Kernel.Ledger.Get(x.JournalEntryNumber!.Value);
                // The counterpart line: credited on a receipt, debited on a payment.
                var line = entry.Lines.FirstOrDefault(l => l.Side == counterSide) ?? entry.Lines[0];
                // TotalDebit is the voucher amount, since a voucher has one debit and one credit
                // line of equal size.
                return new VoucherRowView(
                    x.Id, x.Number ?? "", Display.Date(x.Date),
                    VoucherText.PartyName(_s, x.PartnerId),
                    line.AccountCode + " — " + Names.Of(_s.Kernel.Chart.Get(line.AccountCode)),
                    Display.Money(entry.TotalDebit, d),
                    DataText.Of(entry.Description));
            })
            .ToList();
    }
}
