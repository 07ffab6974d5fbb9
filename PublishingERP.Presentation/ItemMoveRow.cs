/*
 * Display row for one stock movement, every column already formatted as text.
 */
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

public sealed record ItemMoveRow(string Date, string Location, string Document, string Description, string In, string Out, string Balance);
