/*
 * Immutable records for point-of-sale shifts and receipts, with a receipt comparison that checks
 * line contents rather than list references.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PublishingERP.Domain;

public sealed record PosShift(
    string Id,
    string DeviceId,
    DateTime OpenedAtUtc,
    string OpenedBy,
    decimal OpeningCash,
    DateTime SyncedAtUtc,
    DateTime? ClosedAtUtc = null,
    decimal? CountedCash = null,
    string? InvoiceId = null)
{
    /// <summary>
    /// Closed state rests only on ClosedAtUtc, so CountedCash and InvoiceId can stay null on a
    /// closed shift.
    /// </summary>
    public bool IsClosed => ClosedAtUtc is not null;
}

public sealed record PosReceiptLine(
    string ItemId,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount = 0);

public sealed record PosReceipt(
    string Number,
    string ShiftId,
    string DeviceId,
    DateTime AtUtc,
    PosReceiptKind Kind,
    string? ReturnOf,
    IReadOnlyList<PosReceiptLine> Lines,
    decimal Cash,
    decimal Card,
    string Cashier,
    string? CustomerName = null,
    string? CustomerPhone = null,
    string? DocumentId = null)
{
    /// <summary>
    /// Compares every field except DocumentId, and compares Lines item by item in order using
    /// record value equality, so two equal line lists held in different list instances still match.
    /// </summary>
    public bool SameAs(PosReceipt other)
        => Number == other.Number && ShiftId == other.ShiftId && DeviceId == other.DeviceId
        && AtUtc == other.AtUtc && Kind == other.Kind && ReturnOf == other.ReturnOf
        && Cash == other.Cash && Card == other.Card && Cashier == other.Cashier
        && CustomerName == other.CustomerName && CustomerPhone == other.CustomerPhone
        && Lines.SequenceEqual(other.Lines);
}
