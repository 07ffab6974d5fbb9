/*
 * Backs the author contract card. The constructor builds the author and book pickers, loads the
 * rows and resets the form to a new contract. Choosing a row runs Load, which fills the fields
 * from the catalog contract, and Persist turns the fields back into an AuthorContract of exactly
 * one kind and saves it through SessionCommands. Rates are shown and typed as percentages but
 * stored as fractions. For a saved lump-sum contract, the AccrueLumpSum command posts the accrual
 * for the chosen date, then refreshes LumpSumState and CanAccrue from the recorded accrual.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// Author Contract card: the percentage or lump sum agreed with an author, and for a
/// lump-sum contract the one document that releases it — the Royalty Accrual voucher.
/// </summary>
public sealed class ContractCardViewModel : CardViewModel<ContractCardRow>
{
    private string _author;
    private string _book;
    private bool _isLumpSum;
    /// <summary>
    /// Text fields never hold null; each setter below turns null input into an empty string.
    /// </summary>
    private string _code = "", _rate = "", _lump = "", _signed = "", _notes = "", _accrueDate = "";
    private string _lumpState = "";
    private bool _active = true;

    public ContractCardViewModel(ErpSession session) : base(session)
    {
        // Only parties that hold the Author role may bind the contract.
        Authors = session.Kernel.Parties.All
            .Where(p => p.Roles.HasFlag(PartyRoles.Author))
            .OrderBy(p => p.Code, StringComparer.Ordinal)
            .Select(p => new Choice<string>(p.Code, p.Code + " — " + Names.Of(p)))
            .ToList();
        // The first choice has a null value, meaning the contract covers every book; a null
        // BookCode is saved as it is.
        Books = new[] { new Choice<string>(null, Texts.Get("Card.Contract.AllBooks")) }
            .Concat(session.Kernel.Catalog.Books.OrderBy(b => b.Id, StringComparer.Ordinal)
                .Select(b => new Choice<string>(b.Id, b.Id + " — " + Names.Of(b))))
            .ToList();

        AccrueLumpSum = new RelayCommand(() => Attempt(Accrue));

        Reload();
        Clear();
    }

    protected override string OperationName => "SaveContract";

    public override string FormTitle => IsNew ? Texts.Get("Card.Contract.New") : Texts.Format("Card.Contract.Edit", Code);

    public IReadOnlyList<Choice<string>> Authors { get; }

    public IReadOnlyList<Choice<string>> Books { get; }

    public RelayCommand AccrueLumpSum { get; }

    public string Code { get => _code; set => Set(ref _code, value ?? ""); }

    public string RateText { get => _rate; set => Set(ref _rate, value ?? ""); }

    public string LumpSumText { get => _lump; set => Set(ref _lump, value ?? ""); }

    public string SignedOnText { get => _signed; set => Set(ref _signed, value ?? ""); }

    public string Notes { get => _notes; set => Set(ref _notes, value ?? ""); }

    public string? AuthorCode { get => _author; set => Set(ref _author, value); }

    public string? BookCode { get => _book; set => Set(ref _book, value); }

    public bool IsActive { get => _active; set => Set(ref _active, value); }

    public string Hint => Texts.Get("Card.Contract.Hint");

    /// <summary>
    /// Choosing the other kind <i>replaces</i> the terms — a contract carries exactly one.
    /// </summary>
    public bool IsLumpSum
    {
        get => _isLumpSum;
        set
        {
            // Set returns false when the value is unchanged, so the dependent notifications fire
            // only on a real switch.
            if (!Set(ref _isLumpSum, value)) return;
            Raise(nameof(IsPercentage));
            Raise(nameof(CanAccrue));
        }
    }

    /// <summary>
    /// This is the inverse view of the same flag, so two option buttons bound to the pair always
    /// stay opposite; setting either one flips the other.
    /// </summary>
    public bool IsPercentage { get => !_isLumpSum; set => IsLumpSum = !value; }

    public string AccrueDateText { get => _accrueDate; set => Set(ref _accrueDate, value ?? ""); }

    /// <summary>Whether the contract's lump sum has been recorded as a liability yet.</summary>
    public string LumpSumState { get => _lumpState; private set => Set(ref _lumpState, value); }

    /// <summary>
    /// True only for a saved lump-sum contract with no accrual recorded yet, so the command turns
    /// off once the accrual has been posted.
    /// </summary>
    public bool CanAccrue => _isLumpSum && !IsNew && Session.AuthorRights.LumpSumAccrual(Code) is null;

    private string PartyName(string code)
    {
        var p = Session.Kernel.Parties.Find(code);
        return p is null ? Display.Isolate(code) : Names.Of(p);
    }

    /// <summary>
    /// A zero amount shows as blank rather than as a formatted zero.
    /// </summary>
    private string Money(decimal v) => v == 0m ? "" : Display.Money(v, Session.Currency.Decimals);

    /// <summary>
    /// The format keeps at most two decimals: a stored 0.125 becomes "12.5" and 0.1 becomes "10",
    /// each followed by a percent sign.
    /// </summary>
    private static string Percent(decimal rate) =>
        (rate * 100m).ToString("0.##", CultureInfo.InvariantCulture) + "٪";

    protected override IEnumerable<ContractCardRow> AllRows() =>
        Session.Kernel.Catalog.Contracts.OrderBy(c => c.Id, StringComparer.Ordinal)
            .Select(c =>
            {
                // A contract without a book shows the all-books label, and a book id missing from
                // the catalog falls back to the raw id.
                string book = c.BookId is null
                    ? Texts.Get("Card.Contract.AllBooks")
                    : Session.Kernel.Catalog.FindBook(c.BookId)?.Title ?? c.BookId;
                return new ContractCardRow(
                    c.Id,
                    PartyName(c.AuthorPartyCode),
                    book,
                    Texts.Get("Card.Contract.Kind." + c.Kind),
                    c.Kind == AuthorContractKind.LumpSum ? Money(c.LumpSum) : Percent(c.RoyaltyRate),
                    Texts.Get(c.IsActive ? "Card.Active" : "Card.Inactive"));
            });

    protected override bool Matches(ContractCardRow r, string q) =>
        r.Code.Contains(q, StringComparison.OrdinalIgnoreCase)
        || Has(r.Author, q) || Has(r.Book, q);

    /// <summary>
    /// Keys are matched case-sensitively against the row code.
    /// </summary>
    protected override ContractCardRow? RowFor(string key) => Rows.FirstOrDefault(r => r.Code == key);

    protected override void Load(ContractCardRow row)
    {
        var c = Session.Kernel.Catalog.GetContract(row.Code);
        Code = c.Id;
        AuthorCode = c.AuthorPartyCode;
        BookCode = c.BookId;
        IsLumpSum = c.Kind == AuthorContractKind.LumpSum;
        // The fraction is scaled back to a percentage for editing: a stored 0.1m times 100m gives
        // 10.0m, shown as "10.0".
        RateText = c.Kind == AuthorContractKind.Percentage
            ? (c.RoyaltyRate * 100m).ToString(CultureInfo.InvariantCulture) : "";
        LumpSumText = c.Kind == AuthorContractKind.LumpSum
            ? c.LumpSum.ToString(CultureInfo.InvariantCulture) : "";
        SignedOnText = c.SignedOn is { } d ? Display.Date(d) : "";
        Notes = c.Notes ?? "";
        IsActive = c.IsActive;
        // The accrual date resets to today whenever a contract is loaded.
        AccrueDateText = Display.Date(Session.Today);
        ShowLumpSumState(c);
    }

    private void ShowLumpSumState(AuthorContract c)
    {
        // CanAccrue is raised on both paths because it also depends on the accrual record, which
        // no property setter here tracks.
        if (c.Kind != AuthorContractKind.LumpSum) { LumpSumState = ""; Raise(nameof(CanAccrue)); return; }
        var accrued = Session.AuthorRights.LumpSumAccrual(c.Id);
        LumpSumState = accrued is null
            ? Texts.Get("Card.Contract.NotAccrued")
            : Texts.Format("Card.Contract.Accrued", Display.Isolate(accrued.Number ?? ""), Display.Date(accrued.Date));
        Raise(nameof(CanAccrue));
    }

    public string SuggestCode() => Session.MasterData.NextContractCode();

    protected override string NextCode() => SuggestCode();

    protected override string CurrentCode => Code;

    protected override void Clear()
    {
        Code = "";
        // Defaults to the first author; with no authors it stays null and Persist refuses to save.
        AuthorCode = Authors.FirstOrDefault()?.Value;
        BookCode = null;
        IsLumpSum = false;
        // A new card starts as a 10 percent percentage contract.
        RateText = "10";
        LumpSumText = "";
        SignedOnText = Display.Date(Session.Today);
        AccrueDateText = Display.Date(Session.Today);
        Notes = "";
        IsActive = true;
        LumpSumState = "";
        Raise(nameof(CanAccrue));
    }

    protected override string Persist()
    {
        string author = AuthorCode ?? throw new DomainException(Texts.Get("Pub.AuthorRequired"));
        AuthorContract contract;

        if (IsLumpSum)
        {
            decimal amount;
            // The amount must parse and be above zero; an empty or zero entry is rejected.
            if (!VoucherText.TryAmount(LumpSumText, out amount) || amount <= 0m)
                throw new DomainException(Texts.Get("Card.Contract.LumpSumInvalid"));
            // A new contract passes an empty id, and the id comes back from the save. The figure
            // for the unused kind is always zero.
            contract = new AuthorContract(IsNew ? "" : Code, author, BookCode, 0m, amount,
                VoucherText.OptionalDate(SignedOnText), Notes, IsActive, AuthorContractKind.LumpSum);
        }
        else
        {
            decimal rate;
            // The rate must lie strictly between 0 and 100 percent: "12.5" is stored as 0.125,
            // while "0" and "100" are both rejected.
            if (!VoucherText.TryAmount(RateText, out rate) || rate <= 0m || rate >= 100m)
                throw new DomainException(Texts.Get("Pub.RateInvalid"));
            contract = new AuthorContract(IsNew ? "" : Code, author, BookCode, rate / 100m, 0m,
                VoucherText.OptionalDate(SignedOnText), Notes, IsActive, AuthorContractKind.Percentage);
        }

        // The id returned by the save becomes the card's key, including the one assigned to a new
        // contract.
        return SessionCommands.Do(Session, Session.MasterData.SaveContract, contract).Id;
    }

    private void Accrue()
    {
        var posted = SessionCommands.Do(Session, Session.AuthorRights.AccrueLumpSum,
            VoucherText.Date(AccrueDateText), Code);
        // The contract is read again after posting so LumpSumState shows the new voucher and
        // CanAccrue turns false.
        ShowLumpSumState(Session.Kernel.Catalog.GetContract(Code));
        Info = Texts.Format("Card.Contract.AccruePosted", Display.Isolate(posted.Number ?? ""), Money(posted.Net));
    }
}
