/*
 * Immutable display rows for printings, contracts and item cards, holding every column as
 * preformatted text.
 */
namespace PublishingERP.Presentation;

public sealed record PrintingRow(string Name, string PrintRun, string Received, string LastReceipt);
public sealed record ContractRow(string Code, string Author, string Terms, string Status);
/// <summary>
/// Kind, price and stock arrive already formatted, so callers format before constructing.
/// </summary>
public sealed record ItemCardRow(string Code, string Name, string KindText, string Unit, string Price, string OnHand, string Status);
