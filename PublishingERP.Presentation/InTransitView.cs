/*
 * Carries one dispatch row for display, every field already a string.
 */
namespace PublishingERP.Presentation;

public sealed record InTransitView(string DispatchId, string Number, string Date, string From,
    string To, string Items, string Copies, string Days);
