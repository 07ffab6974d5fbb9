namespace PublishingERP.Presentation;

/// <summary>One catalogue line's sales, ready to put in a table.</summary>
/// <remarks>
/// Money is already a string, formatted to the currency's decimals.
/// </remarks>
public sealed record ItemSalesView(
    string Code,
    string Name,
    string Direct,
    string Consignment,
    string Total,
    string Revenue);
