using System.Globalization;

namespace PublishingERP.Presentation;

/// <summary>
/// One stock line in a count sheet: the book quantity, the count, and the
/// difference. Blind hides the book quantity AND the difference - a blind
/// count that shows you what you were meant to find is not blind.
/// </summary>
public sealed class StocktakeLine : ObservableObject
{
    private readonly StocktakeViewModel _owner;
    private string _counted = "";

    internal StocktakeLine(StocktakeViewModel owner, string itemId, string name, string unit, decimal book, decimal average)
    {
        _owner = owner;
        ItemId = itemId;
        Name = name;
        Unit = unit;
        Book = book;
        Average = average;
    }

    public string ItemId { get; }
    public string Code => Display.Isolate(ItemId);
    public string Name { get; }
    public string Unit { get; }
    internal decimal Book { get; }
    internal decimal Average { get; }

    public string BookText => _owner.Blind ? "" : Quantity(Book);

    public string CountedText
    {
        get => _counted;
        set
        {
            if (!Set(ref _counted, value ?? "")) return;
            Raise(nameof(DifferenceText));
            Raise(nameof(ValueText));
            Raise(nameof(IsShort));
            // Raised by name because the property is not part of this class.
            Raise("IsCounted");
            // The owner is told after this line's own change notifications, so the sheet totals
            // are worked out from the new count.
            _owner.Recalculate();
        }
    }

    /// <remarks>The language-independent value tests and binding rules use.</remarks>
    internal decimal? Counted =>
        CountedText.Trim().Length == 0 ? null :
        decimal.TryParse(Display.Western(CountedText).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var q) ? q : null;

    /// <summary>
    /// An uncounted line falls back to the book quantity, so its difference is zero. Example: book
    /// 10, counted 7 gives -3; blank gives 0.
    /// </summary>
    internal decimal Difference => (Counted ?? Book) - Book;
    /// <summary>
    /// Valued at the average cost; with difference -3 and average 4.50 this is -13.50.
    /// </summary>
    internal decimal DifferenceValue => Difference * Average;

    /// <summary>
    /// An uncounted line is never short, even though its difference is computed.
    /// </summary>
    public bool IsShort => Counted is not null && Difference < 0;

    /// <summary>A count was typed and reads as a number; only such lines go into the draft.</summary>
    public bool IsCounted => Counted is not null;

    public string DifferenceText =>
        Counted is null || _owner.Blind ? "" :
        VoucherText.DeltaQuantity(Difference, "Delta.Over", "Delta.Short");

    public string ValueText =>
        Counted is null || Difference == 0 || _owner.Blind ? "" :
        VoucherText.Delta(DifferenceValue, _owner.Decimals, "Delta.Over", "Delta.Short");

    private static string Quantity(decimal v) => Display.AsQuantity(v);
}

/// <summary>One sheet waiting on a decision.</summary>
public sealed record StocktakePendingRow(
    string Id,
    string Date,
    string Location,
    int Lines,
    string Shortage,
    string Surplus,
    string CountedBy);
