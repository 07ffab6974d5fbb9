/*
 * Immutable records carry preformatted text and a few numbers for dashboard tiles, chart bars, pie
 * slices, invoice rows and book rows, with no behaviour beyond record equality except the book's
 * computed bar width.
 */
namespace PublishingERP.Presentation;

public sealed record DashboardTile(string Title, string Value, string Caption, string Icon);

public sealed record HomeTile(string Title, string Value, string Currency, string Chip, string ChipTone,
    string Caption, string Icon, string IconTone);

public sealed record DashboardBar(string Label, double Direct, double Distributors, string Tip);

/// <summary>
/// IsRange defaults to false, so callers building ordinary slices can omit it.
/// </summary>
public sealed record DashboardSlice(string Label, string Amount, string Color, string Arc, bool IsRange = false);

public sealed record DashboardInvoice(string Number, string Customer, string Date, string Total, string State,
    string StateTone);

/// <summary>
/// Share is used as a fraction of 180 pixels, so a Share of 0.42 gives a BarWidth of 76 (75.6
/// rounded), and nothing clamps values above 1.
/// </summary>
public sealed record DashboardBook(string Name, string Author, string Copies, double Share)
{
    /// <summary>Width of the copies bar, scaled linearly from the share (180 at a full share).</summary>
    public double BarWidth => Math.Round(Share * 180);
}
