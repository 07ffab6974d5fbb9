/*
 * Holds one editable line of the purchase-invoice form, tied to its owning view model for the item
 * and tax lists, its position and the totals. Any change to the item, tax, quantity, cost or
 * discount that Set reports calls the owner's Recalculate, which can write NetText back through
 * its internal setter. Choosing an item also fills a blank quantity with one and refreshes the
 * on-hand text from the owner.
 */
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// One line of a purchase invoice.
/// </summary>
public sealed class PurchaseInvoiceLine : ObservableObject
{
    private readonly PurchaseInvoiceViewModel _owner;

    private Choice<string> _item;
    private Choice<TaxCategory> _tax;
    private string _qty = "", _cost = "", _discount = "", _net = "", _onHand = "";

    internal PurchaseInvoiceLine(PurchaseInvoiceViewModel owner)
    {
        _owner = owner;
        // The constructor takes the first entry of each list, so the owner's Items and TaxChoices
        // must be non-empty before any line is created.
        _item = owner.Items[0];
        _tax  = owner.TaxChoices[0];
        Remove = new RelayCommand(() => owner.RemoveLine(this));
    }

    public RelayCommand Remove { get; }

    /// <summary>
    /// The position is found by searching the owner's list, so the owner must call Renumber after
    /// reordering or removal for bound views to refresh. A line missing from the list shows 0.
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
    /// A null tax choice counts as exempt.
    /// </summary>
    internal TaxCategory Category => _tax?.Value ?? TaxCategory.Exempt;

    public Choice<string> Item
    {
        get => _item;
        set
        {
            // Reselecting the same item returns early, which skips the default quantity, the
            // on-hand refresh and the recalculation.
            if (!Set(ref _item, value)) return;
            // Picking a book with a blank quantity means one copy.
            if (value?.Value is not null && QuantityText.Trim().Length == 0) QuantityText = "1";
            RefreshOnHand();
            _owner.Recalculate();
        }
    }

    public string QuantityText
    {
        get => _qty;
        set { if (Set(ref _qty, value ?? "")) _owner.Recalculate(); }
    }

    public string CostText
    {
        get => _cost;
        set { if (Set(ref _cost, value ?? "")) _owner.Recalculate(); }
    }

    public string DiscountText
    {
        get => _discount;
        set { if (Set(ref _discount, value ?? "")) _owner.Recalculate(); }
    }

    public string NetText { get => _net; internal set => Set(ref _net, value); }

    public string OnHand { get => _onHand; private set => Set(ref _onHand, value); }

    internal void RefreshOnHand()
    {
        var bookId = _item?.Value;
        OnHand = bookId is null ? "" : _owner.OnHandText(bookId);
    }

    /// <summary>
    /// A line counts as empty only when it has no item and a blank quantity and cost; discount and
    /// tax are not checked.
    /// </summary>
    internal bool IsEmpty => _item?.Value is null && _qty.Trim().Length == 0 && _cost.Trim().Length == 0;
}
