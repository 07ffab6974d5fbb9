/*
 * View-side rows for the terminal's sell and return screens. A cart row wraps one catalogue item
 * with a quantity and a money discount. Every change to either raises its display texts and asks
 * the owning view model to recalculate totals, and its commands send removal and discount requests
 * back to that owner. A return row pairs a sold receipt line with the quantity still returnable,
 * and keeps the cashier's typed quantity as raw text for the owner to check.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

public sealed class PosCartLine : ObservableObject
{
    readonly PosTerminalViewModel _owner;
    decimal _discount;
    decimal _quantity = 1;
    string _percent = "";

    internal PosCartLine(PosTerminalViewModel owner, PosItemView item)
    {
        _owner = owner;
        Item = item;
        Plus = new RelayCommand(() => Quantity += 1);
        // At quantity 1, Minus removes the row instead of going down to zero.
        Minus = new RelayCommand(() =>
        {
            if (Quantity > 1) Quantity -= 1;
            else owner.RemoveLine(this);
        });
        Remove = new RelayCommand(() => owner.RemoveLine(this));
        SetDiscount = new RelayCommand(() =>
        {
            // A blank field means a zero-percent discount. Unreadable text becomes -1, so
            // ApplyDiscount refuses it as out of range.
            var percent = _percent.Trim().Length == 0 ? "0" : _percent;
            var parsed = VoucherText.TryAmount(percent, out var value) ? value : -1;
            owner.ApplyDiscount(this, parsed);
        });
    }

    public PosItemView Item { get; }
    public RelayCommand Plus { get; }
    public RelayCommand Minus { get; }
    public RelayCommand Remove { get; }

    public string PercentText
    {
        get => _percent;
        set => Set(ref _percent, value ?? "");
    }

    public RelayCommand SetDiscount { get; }

    public decimal Quantity
    {
        get => _quantity;
        set { if (Set(ref _quantity, value)) Changed(); }
    }

    public decimal Discount
    {
        get => _discount;
        set { if (Set(ref _discount, value)) Changed(); }
    }

    public string QuantityText => Display.AsQuantity(Quantity);
    public string DiscountText => Discount == 0 ? "" : Texts.Format("Pos.Cart.Discount", _owner.Money(Discount));
    /// <summary>
    /// Quantity times price less the discount amount, e.g. 3 × 10 less 2 shows 28.
    /// </summary>
    public string NetText => _owner.Money(Line.Quantity * Line.UnitPrice - Line.Discount);

    /// <summary>
    /// Built anew on each read from the item's price, so totals and receipts always see the current
    /// quantity and discount.
    /// </summary>
    internal PosReceiptLine Line => new(Item.Id, Quantity, Item.Price, Discount);

    void Changed()
    {
        Raise(nameof(QuantityText));
        Raise(nameof(DiscountText));
        Raise(nameof(NetText));
        _owner.Recalculate();
    }
}

public sealed class PosReturnLine : ObservableObject
{
    string _quantity = "";

    internal PosReturnLine(PosReceiptLine sold, decimal left, string name)
    {
        Sold = sold;
        Left = left;
        Name = name;
    }

    public PosReceiptLine Sold { get; }
    public decimal Left { get; }
    public string Name { get; }
    public string LeftText => Display.AsQuantity(Left);

    public string QuantityText
    {
        get => _quantity;
        set => Set(ref _quantity, value ?? "");
    }
}
