using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// One row of the POS devices list.
/// </summary>
public sealed record PosDeviceRow(string Code, string Name, string Warehouse, string Treasury, string Card, string State);
