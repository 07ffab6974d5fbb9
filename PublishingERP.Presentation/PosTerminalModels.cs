/*
 * Plain records for held sales, the rows of the held-sales screen, and catalogue tiles. A tile's
 * two cover flags both follow from whether a cover URL is set.
 */
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

public sealed record PosHeldSale(DateTime AtUtc, List<PosReceiptLine> Lines);

public sealed record PosHeldRow(string Time, string Books, string Total, RelayCommand Resume, RelayCommand Discard);

public sealed record PosItemView(string Id, string Name, string Isbn, decimal Price, string PriceText, string AvailableText, string Initial)
{
    public RelayCommand? Add { get; init; }
    public string? Cover { get; init; }
    public bool HasCover => Cover is not null;
    public bool NoCover => Cover is null;
}
