/*
 * One editable sales invoice row that takes its item list, tax choices, prices, stock text and
 * position from the owning view model. Edits to item, tax, quantity, price or discount call the
 * owner's Recalculate, which sets NetText. Picking an item fills the price and a default quantity
 * first.
 */
using System.Globalization;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

// One invoice row; the cells stay text and the formatted net is what the cell shows.
public sealed class SalesInvoiceLine : ObservableObject
{
    readonly SalesInvoiceViewModel _owner;
    Choice<string> _item;
    Choice<TaxCategory> _tax;
    string _qty = "";
    string _price = "";
    string _discount = "";
    string _net = "";
    string _available = "";

    internal SalesInvoiceLine(SalesInvoiceViewModel owner)
    {
        _owner = owner;
        // Assumes the owner's Items and TaxChoices each have at least one entry, and the row
        // starts on the first of each.
        _item = owner.Items[0];
        _tax = owner.TaxChoices[0];
        Remove = new RelayCommand(() => owner.RemoveLine(this));
    }

    public RelayCommand Remove { get; }

    /// <summary>
    /// Position is the 1-based index in the owner's list, and Renumber raises the change so that
    /// bindings read it again.
    /// </summary>
    public int LineNo => _owner.Lines.IndexOf(this) + 1;

    internal void Renumber() => Raise(nameof(LineNo));

    public IReadOnlyList<Choice<string>> Items => _owner.Items;

    public IReadOnlyList<Choice<TaxCategory>> TaxChoices => _owner.TaxChoices;

    public Choice<TaxCategory> Tax
    {
        get => _tax;
        set { if (Set(ref _tax, value)) _owner.Recalculate(); }
    }

    /// <summary>
    /// A null tax choice is treated as OutOfScope.
    /// </summary>
    internal TaxCategory Category => _tax?.Value ?? TaxCategory.OutOfScope;

    public Choice<string> Item
    {
        get => _item;
        set
        {
            if (!Set(ref _item, value)) return;

            // The item's price lands in the price cell; skipped when there is no id or no price for it.
            if (value?.Value is { } id && _owner.Price(id) is { } price) PriceText = price.ToString(CultureInfo.InvariantCulture);

            // An empty quantity becomes 1 once an item is picked.
            if (value?.Value is not null && QuantityText.Trim().Length == 0) QuantityText = "1";

            // The stock text is refreshed before the owner recalculates.
            RefreshAvailable();
            _owner.Recalculate();
        }
    }

    public string QuantityText
    {
        get => _qty;
        // Null input is stored as an empty string, so later Trim calls never see null.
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

    public string Available
    {
        get => _available;
        private set => Set(ref _available, value);
    }

    internal void RefreshAvailable()
    {
        var id = _item?.Value;
        Available = id is null ? "" : _owner.AvailableText(id);
    }

    /// <summary>
    /// Discount and tax are not checked, so a row with only those set still counts as empty.
    /// </summary>
    internal bool IsEmpty => _item?.Value is null && _qty.Trim().Length == 0 && _price.Trim().Length == 0;
}
