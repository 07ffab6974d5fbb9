using System.Collections.Generic;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// A document described once and rendered wherever a paper document is wanted.
/// </summary>
public sealed record PrintDocument(
    string FileName,
    string Company,
    string CompanyLine,
    string Title,        // the document type
    string Number,       // the formal number
    IReadOnlyList<(string Label, string Value)> Fields,
    IReadOnlyList<PrintColumn> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    IReadOnlyList<(string Label, string Value)> Totals,
    string? Note,
    IReadOnlyList<string> Signatures,
    string Footer,
    PrintPage Page = PrintPage.A4)
{
    /// <summary>
    /// Initializers run when the record is built, so direction and page labels follow the language
    /// current at construction, not at rendering. Build the document inside a PrintLanguage scope
    /// to print in another language.
    /// </summary>
    public bool RightToLeft { get; init; } = Texts.IsRightToLeft;

    /// <summary>
    /// The sheet's own page labels, taken from the current texts unless set.
    /// </summary>
    public string PageLabel { get; init; } = Texts.Get("Print.Page");
    /// <summary>
    /// Set this together with PageLabel when overriding, or the two labels may come from different
    /// languages.
    /// </summary>
    public string OfLabel { get; init; } = Texts.Get("Print.Of");

    /// <summary>
    /// The sheet's style; plain by default.
    /// </summary>
    public PrintStyle Style { get; init; } = PrintStyle.Default;

    /// <summary>
    /// The logo, or nothing.
    /// </summary>
    public byte[]? Logo { get; init; }

    /// <summary>
    /// A second name line beneath the company line, or nothing.
    /// </summary>
    public string? CompanySecond { get; init; }

    /// <summary>
    /// A header line, or nothing.
    /// </summary>
    public string? HeaderLine { get; init; }

    /// <summary>
    /// A print-only note distinct from <see cref="Footer"/>, or nothing.
    /// </summary>
    public string? FooterNote { get; init; }

    /// <summary>
    /// The labels of a label sheet, or nothing for a report.
    /// </summary>
    public IReadOnlyList<PrintLabel>? Labels { get; init; }
}
