namespace PublishingERP.Application;

/// <summary>One line of a stock transfer — an item and how many.</summary>
public sealed record TransferLine(string ItemId, decimal Quantity);

/// <summary>A movement of stock from one location to another, on one date.</summary>
public sealed record StockTransfer(DateOnly Date, string FromLocationId, string ToLocationId, IReadOnlyList<TransferLine> Lines, string? Description = null);

/// <summary>One stock transfer as listed: its document, route, quantity and value.</summary>
public sealed record TransferRow(
    string DocumentId, string Number, DateOnly Date, string FromLocationId, string ToLocationId, decimal Quantity, decimal Value, string Description);
