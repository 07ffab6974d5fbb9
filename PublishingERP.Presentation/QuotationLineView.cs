using System.Globalization;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// One line of the quotation being entered; the cells stay text, and editing one recalculates the totals.
/// </summary>
public sealed class QuotationLineView : ObservableObject
{
    private readonly QuotationViewModel _owner;
    private Choice<string> _item;
    private Choice<TaxCategory> _tax;
    private string _qty = "", _price = "", _discount = "", _net = "";

    /// <summary>The first item (none chosen) and the first tax choice are the defaults.</summary>
    internal QuotationLineView(QuotationViewModel owner)
    {
        _owner = owner;
        _item = owner.Items[0];
        _tax = owner.TaxChoices[0];
        Remove = new RelayCommand(() => owner.RemoveLine(this));
    }

    public RelayCommand Remove { get; }

    /// <summary>The 1-based position in the grid.</summary>
    public int LineNo => _owner.Lines.IndexOf(this) + 1;

    internal void Renumber() => Raise(nameof(LineNo));

    public IReadOnlyList<Choice<string>> Items => _owner.Items;

    public IReadOnlyList<Choice<TaxCategory>> TaxChoices => _owner.TaxChoices;

    public Choice<TaxCategory> Tax
    {
        get => _tax;
        set { if (Set(ref _tax, value)) _owner.Recalculate(); }
    }

    /// <summary>A row without a tax choice counts as no tax.</summary>
    internal TaxCategory Category => _tax?.Value ?? TaxCategory.OutOfScope;

    public Choice<string> Item
    {
        get => _item;
        set
        {
            if (!Set(ref _item, value)) return;
            // The item's sale price is offered as the quoted price; the quantity starts at one.
            if (value?.Value is { } id && _owner.Price(id) is { } price) PriceText = price.ToString(CultureInfo.InvariantCulture);
            if (value?.Value is not null && QuantityText.Trim().Length == 0) QuantityText = "1";
            _owner.Recalculate();
        }
    }

    public string QuantityText
    {
        get => _qty;
        set { if (Set(ref _qty, value ?? "")) _owner.Recalculate(); }
    }

    public string PriceText
    {
        get => _price;
        set { if (Set(ref _price, value ?? "")) _owner.Recalculate(); }
    }

    public string DiscountText
    {
        get => _discount;
        set { if (Set(ref _discount, value ?? "")) _owner.Recalculate(); }
    }

    public string NetText
    {
        get => _net;
        internal set => Set(ref _net, value);
    }

    /// <summary>Empty only when item, quantity and price are all blank.</summary>
    internal bool IsEmpty => _item?.Value is null && _qty.Trim().Length == 0 && _price.Trim().Length == 0;
}
