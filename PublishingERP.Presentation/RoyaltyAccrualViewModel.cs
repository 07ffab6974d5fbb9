/*
 * Estimates and posts a royalty accrual for an author. The constructor picks a year and spans From
 * and To over it, then selects the first author. That selection runs SuggestBase, which shows
 * contract details and, for a non-lump-sum contract, sets the rate. It also sets the base to the
 * author's net sales in the range, then previews rate times base. Post checks the fields, calls
 * AccrueRoyalty with the rate as a fraction, and re-runs SuggestBase.
 */
using System.Collections.Generic;
using System.Linq;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>The year's royalty to an author (<c>استحقاق حق تأليف</c>).</summary>
public sealed class RoyaltyAccrualViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private string? _author;
    private string _date = "", _from = "", _to = "";
    private string _rate = "10";
    private string _base = "";
    private string _preview = "", _salesInfo = "", _contract = "";

    public RoyaltyAccrualViewModel(ErpSession session)
    {
        _s = session;
        Authors = PublishingLists.Parties(session, PartyRoles.Author);
        Save = new RelayCommand(() => Attempt(Post));
        Recalculate = new RelayCommand(() => Attempt(SuggestBase));
        // The year is the earliest year among open periods, or the latest period year when every
        // period is closed. If the earliest open period is in year Y, the range runs from 1
        // January to 31 December of Y.
        int year = session.Kernel.Calendar.Periods.Where(p => !p.IsClosed).Select(p => p.Year).DefaultIfEmpty(
            session.Kernel.Calendar.Periods.Max(p => p.Year)).Min();
        DateText = Display.Date(session.Today);
        FromText = Display.Date(new System.DateOnly(year, 1, 1));
        ToText = Display.Date(new System.DateOnly(year, 12, 31));
        // The author is set last because SuggestBase reads FromText and ToText, which must already
        // hold the year's range.
        AuthorCode = Authors.FirstOrDefault()?.Value;
    }

    public IReadOnlyList<Choice<string>> Authors { get; }
    public RelayCommand Save { get; }
    public RelayCommand Recalculate { get; }
    public string Hint => Texts.Get("Pub.Royalty.Hint");

    public string DateText { get => _date; set => Set(ref _date, value ?? ""); }
    public string FromText { get => _from; set => Set(ref _from, value ?? ""); }
    public string ToText { get => _to; set => Set(ref _to, value ?? ""); }
    public string RateText { get => _rate; set { if (Set(ref _rate, value ?? "")) Preview(); } }
    public string BaseText { get => _base; set { if (Set(ref _base, value ?? "")) Preview(); } }
    public string PreviewText { get => _preview; private set => Set(ref _preview, value); }
    public string SalesInfo { get => _salesInfo; private set => Set(ref _salesInfo, value); }

    public string? AuthorCode
    {
        get => _author;
        set { if (Set(ref _author, value)) Attempt(SuggestBase); }
    }
    public string ContractInfo { get => _contract; private set => Set(ref _contract, value); }

    /// <summary>Every stock id of the editions of this author's books.</summary>
    private System.Collections.Generic.HashSet<string> AuthorItems(string author) =>
        _s.Kernel.Catalog.Books
            .Where(b => System.StringComparer.OrdinalIgnoreCase.Equals(b.AuthorPartyCode, author))
            .SelectMany(b => _s.Kernel.Catalog.EditionsOf(b.Id))
            .Select(e => e.StockItemId)
            .ToHashSet(System.StringComparer.OrdinalIgnoreCase);

    private void SuggestBase()
    {
        // With no author only the two info texts are cleared. The rate and base keep their values.
        if (_author is null) { SalesInfo = ""; ContractInfo = ""; return; }
        AuthorContract? lump = _s.Kernel.Catalog.ContractFor(_author, null);
        // A lump-sum contract only reports its amount and leaves RateText unchanged.
        if (lump is not null && lump.Kind == AuthorContractKind.LumpSum)
        {
            ContractInfo = Texts.Format("Pub.Royalty.LumpSumContract", Display.Isolate(lump.Id), Money(lump.LumpSum));
        }
        else if (_s.Kernel.Catalog.ContractFor(_author, null) is { } contract)
        {
            // The rate field is overwritten with the contract rate as a percentage, so 0.125
            // becomes 12.5, and its setter previews.
            RateText = (contract.RoyaltyRate * 100).ToString(System.Globalization.CultureInfo.InvariantCulture);
            ContractInfo = Texts.Format("Pub.Royalty.Contract",
                Display.Isolate(contract.Id), (contract.RoyaltyRate * 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                contract.BookId is null ? Texts.Get("Card.Contract.AllBooks") : Names.Book(_s, contract.BookId));
        }
        else ContractInfo = Texts.Get("Pub.Royalty.NoContract");

        var items = AuthorItems(_author);
        // Net revenue is summed only for rows whose item id is in the author's edition stock ids,
        // matched case-insensitively.
        decimal sales = _s.Sales.SalesByItem(VoucherText.OptionalDate(FromText), VoucherText.OptionalDate(ToText))
            .Where(r => items.Contains(r.ItemId))
            .Sum(r => r.NetRevenue);
        // Setting BaseText previews only when the value changes, so Preview is also called
        // explicitly at the end.
        BaseText = sales.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The count is of edition stock items, not of books.
        SalesInfo = items.Count == 0
            ? Texts.Get("Pub.Royalty.NoBooks")
            : Texts.Format("Pub.Royalty.Sales", items.Count, Money(sales));
        Preview();
    }

    /// <summary>
    /// Zero is shown as a bare "0" rather than with currency decimals.
    /// </summary>
    private string Money(decimal v) => v == 0 ? "0" : Display.Money(v, _s.Currency.Decimals);

    private void Preview()
    {
        if (!VoucherText.TryAmount(BaseText, out decimal basis) ||
            !VoucherText.TryAmount(RateText, out decimal rate))
        {
            PreviewText = ""; return;
        }
        // For example, a base of 8000 at rate 12.5 gives an accrual of 1000.00 after currency
        // rounding.
        decimal accrued = _s.Currency.Round(basis * rate / 100m);
        PreviewText = Texts.Format("Pub.Royalty.Preview", [Money(accrued)]);
    }

    private void Post()
    {
        string author = _author ?? throw new DomainException(Texts.Get("Pub.AuthorRequired"));
        if (!VoucherText.TryAmount(BaseText, out decimal basis) || basis < 0)
            throw new DomainException(Texts.Get("Voucher.AmountInvalid"));
        // The rate must lie strictly between 0 and 100. A zero base is allowed, but a negative
        // base is not.
        if (!VoucherText.TryAmount(RateText, out decimal rate) || rate <= 0 || rate >= 100)
            throw new DomainException(Texts.Get("Pub.RateInvalid"));

        var (document, accrued) = SessionCommands.Do(_s, _s.Operations.AccrueRoyalty,
            VoucherText.Date(DateText), _s.Kernel.CompanyId, _s.Kernel.BranchId, author, basis, rate / 100m);
        // The contract info, base and preview are recomputed before the posted message is set.
        SuggestBase();
        Info = Texts.Format("Pub.Royalty.Posted", document.Number, Money(accrued));
    }
}
