/*
 * Immutable records for a receipt printout: its width, text direction, and lines carrying an
 * optional amount and formatting flags.
 */
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

public sealed record PosPrintLine(string Text, string? Amount = null, bool Bold = false, bool Center = false, bool Rule = false, bool Barcode = false);
public sealed record PosPrintout(int Width, bool RightToLeft, IReadOnlyList<PosPrintLine> Lines);
