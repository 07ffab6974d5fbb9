using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>One row of the shift list: the shift plus what it took.</summary>
public sealed record PosShiftRow(PosShift Shift, int Sales, int Returns, decimal Cash, decimal Card, decimal Expected, decimal? Difference, string? InvoiceNumber);
