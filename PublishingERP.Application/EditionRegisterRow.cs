/*
 * Immutable edition row; last receipt date and printer code may be null.
 */
using PublishingERP.Domain;

namespace PublishingERP.Application;

public sealed record EditionRegisterRow(
    string EditionId, string BookId, int PrintRun, decimal Received,
    DateOnly? LastReceipt, string? PrinterCode, decimal OnHand);
