/*
 * Edits the single point-of-sale profile: receipt width, whether prices include tax, the tax
 * category and an optional cashier discount limit. The constructor copies any saved profile into
 * paired flags and text, the setters keep each pair exclusive, and the Save command runs DoSave,
 * which validates the fields, saves them through the point-of-sale command and refreshes State.
 */
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// The <b>store profile</b> of point of sale: receipt width, price mode, the tax category
/// and the cashier discount limit.
/// </summary>
public sealed class PosSettingsViewModel : PageViewModel
{
    private readonly ErpSession _s;
    private bool _w58;
    private bool _w80;
    private bool _inclusive;
    private bool _exclusive;
    private TaxCategory? _tax;
    private string _limit = "";

    public PosSettingsViewModel(ErpSession session)
    {
        _s = session;
        TaxChoices = TaxCategories.All.Select(c =>
                new Choice<TaxCategory?>(c, TaxText.Name(c, session.Kernel.Policy.DefaultVatRate)))
            .ToList();
        Save = new RelayCommand(() => Attempt(DoSave));

        // Load the saved profile, when there is one.
        if (session.Kernel.Pos.Settings is { } p)
        {
            // A saved width other than 58 or 80 leaves both flags off, so the user must pick one
            // before saving.
            _w58 = p.ReceiptWidth == 58;
            _w80 = p.ReceiptWidth == 80;
            _inclusive = p.PricesIncludeTax;
            _exclusive = !p.PricesIncludeTax;
            _tax = p.Tax;
            // Shown with up to two decimals in invariant form, so 12.50 becomes 12.5 and 10 stays
            // 10; no limit shows as blank.
            _limit = p.CashierDiscountLimit?.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }
    }

    public RelayCommand Save { get; }

    public string Hint => Texts.Get("Pos.Settings.Hint");

    public string State =>
        _s.Kernel.Pos.Settings is null ? Texts.Get("Pos.Settings.NotSet") : "";

    public bool HasState => State.Length > 0;

    public IReadOnlyList<Choice<TaxCategory?>> TaxChoices { get; }

    public bool Width58
    {
        get => _w58;
        // Only a change to true clears the partner flag; turning a flag off leaves both off, which
        // DoSave rejects.
        set { if (Set(ref _w58, value) && value) Width80 = false; }
    }

    public bool Width80
    {
        get => _w80;
        set { if (Set(ref _w80, value) && value) Width58 = false; }
    }

    public bool Inclusive
    {
        get => _inclusive;
        set { if (Set(ref _inclusive, value) && value) Exclusive = false; }
    }

    public bool Exclusive
    {
        get => _exclusive;
        set { if (Set(ref _exclusive, value) && value) Inclusive = false; }
    }

    public TaxCategory? Tax
    {
        get => _tax;
        set => Set(ref _tax, value);
    }

    public string DiscountLimitText
    {
        get => _limit;
        set => Set(ref _limit, value ?? "");
    }

    private void DoSave()
    {
        if (!_w58 && !_w80) throw new DomainException(Texts.Get("Pos.Settings.WidthRequired"));
        if (!_inclusive && !_exclusive) throw new DomainException(Texts.Get("Pos.Settings.PricesRequired"));
        var tax = _tax ?? throw new DomainException(Texts.Get("Pos.Settings.TaxRequired"));

        decimal? limit = null;
        // A blank or whitespace limit means no limit; any other text must parse as an amount.
        if (_limit.Trim().Length > 0)
        {
            if (!VoucherText.TryAmount(_limit, out var d))
                throw new DomainException(Texts.Get("Pos.Settings.LimitInvalid"));
            limit = d;
        }

        SessionCommands.Do(_s, _s.PointOfSale.SavePosSettings,
            new PosSettings(_w58 ? 58 : 80, _inclusive, tax, limit));
        // State and HasState depend on the saved profile, which has just changed.
        Raise(nameof(State));
        Raise(nameof(HasState));
        Info = Texts.Get("Pos.Settings.Saved");
    }
}
