namespace PublishingERP.Presentation;

using Application;
using Domain;

/// <summary>
/// One row of the label list.
/// </summary>
public sealed class LabelLine : ObservableObject
{
    private readonly WhLabelsViewModel _owner;
    /// <summary>
    /// A new row asks for one label until the count is edited.
    /// </summary>
    private string _count = "1";

    internal LabelLine(WhLabelsViewModel owner, StockItem item, string bin)
    {
        _owner = owner;
        ItemId = item.Id;
        Name = Names.Of(item);
        Isbn = item.Isbn ?? "";
        Bin = bin ?? "";
        // The row removes itself through its owner, which holds the list.
        Remove = new RelayCommand(() => owner.RemoveLine(this));
    }

    public string ItemId { get; }

    /// <summary>The catalogue code, with the reading direction forced.</summary>
    public string Code => Display.Isolate(ItemId);

    public string Name { get; }

    public string Isbn { get; }

    /// <summary>Where the book is filed.</summary>
    public string Bin { get; }

    public RelayCommand Remove { get; }

    public string CountText
    {
        get => _count;
        // Every edit makes the owner recompute its total.
        set { if (Set(ref _count, value ?? "")) _owner.Recalculate(); }
    }

    /// <summary>
    /// The number the row contributes to the total — 0 when it is not a usable number.
    /// </summary>
    internal int Count => int.TryParse(Display.Western(CountText).Trim(),
        System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n)
        ? n : 0;
}
