namespace PublishingERP.Presentation;

/// <summary>
/// <see cref="IsNotes"/> marks an explanatory sheet rather than a data sheet.
/// </summary>
public sealed record XlsxSheet(string Name, IReadOnlyList<IReadOnlyList<object>> Rows,
    IReadOnlyList<double> ColumnWidths)
{
    /// <summary>
    /// Column on this sheet whose values come from OptionColumn on the sheet named OptionSheet;
    /// null means none.
    /// </summary>
    public (int Column, string OptionSheet, int OptionColumn)? ListColumn { get; init; }
    public bool IsNotes { get; init; }
}
