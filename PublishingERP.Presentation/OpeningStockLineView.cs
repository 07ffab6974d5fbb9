using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>One line of the opening-stock voucher: a stocked item, a location, a count, and the value of
/// the whole line.</summary>
public sealed class OpeningStockLineView : ObservableObject
{
    private readonly OpeningStockViewModel _owner;
    private string? _item;
    private string? _location;
    private string _quantity = "";
    private string _value = "";

    internal OpeningStockLineView(OpeningStockViewModel owner)
    {
        _owner = owner;
        // The line removes itself via the owner, which holds the list.
        Remove = new RelayCommand(() => owner.RemoveLine(this));
    }

    public RelayCommand Remove { get; }
    /// <summary>
    /// Found by position in the owner's list, so it is 0 once removed; Renumber must be raised
    /// after any insert or removal.
    /// </summary>
    public int LineNo => _owner.Lines.IndexOf(this) + 1;
    internal void Renumber() => Raise(nameof(LineNo));

    public IReadOnlyList<Choice<string>> Items => _owner.Items;
    public IReadOnlyList<Choice<string>> Locations => _owner.Locations;

    /// <summary>
    /// Every edit recomputes the owner's totals, but only when the value actually changes.
    /// </summary>
    public string? ItemId { get => _item; set { if (Set(ref _item, value)) _owner.Recalculate(); } }
    public string? LocationId { get => _location; set { if (Set(ref _location, value)) _owner.Recalculate(); } }
    public string QuantityText { get => _quantity; set { if (Set(ref _quantity, value ?? "")) _owner.Recalculate(); } }
    public string ValueText { get => _value; set { if (Set(ref _value, value ?? "")) _owner.Recalculate(); } }

    /// <summary>A line not yet started.</summary>
    internal bool IsEmpty => _item is null && _quantity.Trim().Length == 0 && _value.Trim().Length == 0;

    /// <summary>The line as the voucher domain takes it; null until it is complete and positive. A
    /// zero-value line is valid (stock with no agreed cost) — only a BLANK value is not.</summary>
    internal OpeningStockLine? Parsed
    {
        get
        {
            if (_item is null || _location is null) return null;
            if (!VoucherText.TryAmount(_quantity, out var qty) || qty <= 0) return null;
            // The blank test is needed besides the parse so that a blank value cannot pass as
            // zero; a value of 0 passes, and a negative one is left to the domain.
            if (!VoucherText.TryAmount(_value, out var val) || _value.Trim().Length == 0) return null;
            return new OpeningStockLine(_item, _location, qty, val);
        }
    }
}
