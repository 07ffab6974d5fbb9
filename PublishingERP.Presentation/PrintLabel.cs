using System.Collections.Generic;

namespace PublishingERP.Presentation;

/// <summary>
/// One label of a label sheet, already written out.
/// </summary>
/// <param name="Title">The label's head.</param>
/// <param name="Lines">The words of one line each.</param>
/// <param name="Emphasis">The one line printed with emphasis, or nothing.</param>
/// <param name="Bars">The bars the label carries, or nothing for a label with none.</param>
/// <param name="BarsText">The text shown with the bars.</param>
public sealed record PrintLabel(
    string Title,
    IReadOnlyList<string> Lines,
    string? Emphasis,
    string? Bars,
    string? BarsText);
