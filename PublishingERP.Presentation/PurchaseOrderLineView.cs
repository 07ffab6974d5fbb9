namespace PublishingERP.Presentation;

/// <summary>
/// One line of the invoice being entered; editing it recalculates the totals.
/// </summary>
public sealed class PurchaseOrderLineView : ObservableObject
{
    private readonly PurchaseOrderViewModel _owner;
    private Choice<string>? _item;
    private string _qty = "";
    private string _cost = "";

    internal PurchaseOrderLineView(PurchaseOrderViewModel owner)
    {
        _owner = owner;
        // The line passes itself in so the owner can take it out of its Lines.
        Remove = new RelayCommand(() => owner.RemoveLine(this));
    }

    public RelayCommand Remove { get; }

    public IReadOnlyList<Choice<string>> Items => _owner.Items;

    /// <summary>The 1-based position in the grid.</summary>
    public int LineNo => _owner.Lines.IndexOf(this) + 1;

    /// <summary>Tells the grid to renumber the rows below a deleted one.</summary>
    internal void Renumber() => Raise(nameof(LineNo));

    public Choice<string>? Item
    {
        get => _item;
        set
        {
            if (Set(ref _item, value))
            {
                // Only a real change triggers a recalculation of the owner's totals.
                _owner.Recalculate();
            }
        }
    }

    public string QuantityText
    {
        get => _qty;
        set
        {
            // A null from the grid is stored as an empty string, so IsEmpty and Trim never meet
            // null.
            if (Set(ref _qty, value ?? ""))
            {
                _owner.Recalculate();
            }
        }
    }

    public string CostText
    {
        get => _cost;
        set
        {
            if (Set(ref _cost, value ?? ""))
            {
                _owner.Recalculate();
            }
        }
    }

    /// <summary>
    /// A line counts as empty only with no item, and with quantity and cost blank or whitespace.
    /// </summary>
    internal bool IsEmpty => _item is null && _qty.Trim().Length == 0 && _cost.Trim().Length == 0;
}
