using System.Globalization;
using ClosedXML.Excel;

namespace PublishingERP.Presentation;

/// <summary>
/// Excel workbooks: the report exports and the opening stock template are written here, and the
/// filled template is read back. The file format is ClosedXML's; what goes into each sheet is the
/// caller's.
/// </summary>
public static class Xlsx
{
    /// <summary>Excel refuses a sheet name longer than this.</summary>
    private const int MaxSheetName = 31;

    /// <summary>
    /// One worksheet per sheet, in order. Numbers stay numbers and text stays text (a text that
    /// starts with "=" is not a formula). A data sheet's first row is its headings, bold and
    /// frozen; a notes sheet wraps its long lines. The sheets read right to left in Arabic.
    /// </summary>
    public static void Write(Stream stream, IEnumerable<XlsxSheet> sheets)
    {
        using var book = new XLWorkbook();
        var written = new Dictionary<string, IXLWorksheet>(StringComparer.Ordinal);
        var lists = new List<(IXLWorksheet Sheet, (int Column, string OptionSheet, int OptionColumn) List)>();
        foreach (var sheet in sheets)
        {
            var ws = book.Worksheets.Add(SheetName(sheet.Name, book));
            written.TryAdd(sheet.Name, ws);
            if (sheet.ListColumn is { } list) lists.Add((ws, list));
            ws.RightToLeft = Texts.IsRightToLeft;
            for (var r = 0; r < sheet.Rows.Count; r++)
                for (var c = 0; c < sheet.Rows[r].Count; c++)
                    ws.Cell(r + 1, c + 1).Value = Cell(sheet.Rows[r][c]);
            for (var c = 0; c < sheet.ColumnWidths.Count; c++)
                ws.Column(c + 1).Width = sheet.ColumnWidths[c];

            if (sheet.IsNotes)
            {
                ws.Columns(1, Math.Max(1, sheet.ColumnWidths.Count)).Style.Alignment.WrapText = true;
                ws.Columns(1, Math.Max(1, sheet.ColumnWidths.Count)).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
            }
            else if (sheet.Rows.Count > 0)
            {
                ws.Row(1).Style.Font.Bold = true;
                ws.SheetView.FreezeRows(1);
            }
        }

        // The lists point at sheets by name, so they are set once every sheet exists. The third
        // figure is how many options stand in the option sheet's first column under its heading.
        foreach (var (ws, list) in lists)
        {
            if (list.OptionColumn <= 0 || !written.TryGetValue(list.OptionSheet, out var options)) continue;
            var column = list.Column + 1;
            ws.Range(2, column, XLHelper.MaxRowNumber, column).CreateDataValidation()
                .List(options.Range(2, 1, list.OptionColumn + 1, 1), true);
        }

        book.SaveAs(stream);
    }

    /// <summary>
    /// The sheet of that name, as text: one list per row from the first row down to the last used
    /// one (a blank row is an empty list, so a row's index + 1 is its number in Excel), each cell
    /// as written — numbers in invariant form, so "1250.5" for 1,250.5 whatever the cell's format.
    /// A file that is no workbook, or has no such sheet, throws <see cref="InvalidDataException"/>.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<string>> ReadSheet(Stream stream, string sheetName)
    {
        XLWorkbook book;
        try { book = new XLWorkbook(stream); }
        catch (Exception e) when (e is not (IOException or UnauthorizedAccessException or InvalidDataException))
        {
            throw new InvalidDataException(e.Message, e);
        }

        using (book)
        {
            if (!book.Worksheets.TryGetWorksheet(SheetName(sheetName, null), out var ws))
                throw new InvalidDataException(sheetName);
            var last = ws.LastRowUsed()?.RowNumber() ?? 0;
            var rows = new List<IReadOnlyList<string>>(last);
            for (var r = 1; r <= last; r++)
            {
                var row = ws.Row(r);
                var width = row.LastCellUsed()?.Address.ColumnNumber ?? 0;
                var cells = new string[width];
                for (var c = 1; c <= width; c++) cells[c - 1] = Text(row.Cell(c).Value);
                rows.Add(cells);
            }
            return rows;
        }
    }

    private static XLCellValue Cell(object? value) => value switch
    {
        null => Blank.Value,
        string s => s,
        bool b => b,
        decimal d => (double)d,
        double d => d,
        float f => f,
        int i => i,
        long l => l,
        DateOnly d => Display.Date(d),
        DateTime t => t,
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
    };

    private static string Text(XLCellValue value) => value.Type switch
    {
        XLDataType.Blank => "",
        XLDataType.Text => value.GetText(),
        XLDataType.Number => value.GetNumber().ToString("0.############", CultureInfo.InvariantCulture),
        XLDataType.Boolean => value.GetBoolean() ? "TRUE" : "FALSE",
        XLDataType.DateTime => value.GetDateTime().ToString("yyyy/MM/dd", CultureInfo.InvariantCulture),
        _ => value.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// A name Excel accepts: the characters it forbids become '-', at most 31 characters, and a
    /// second sheet of the same name gets a number.
    /// </summary>
    private static string SheetName(string name, XLWorkbook? book)
    {
        var clean = new string((name ?? "").Select(c => c is ':' or '\\' or '/' or '?' or '*' or '[' or ']' ? '-' : c).ToArray())
            .Trim().Trim('\'');
        if (clean.Length == 0) clean = "1";
        if (clean.Length > MaxSheetName) clean = clean[..MaxSheetName];
        if (book is null) return clean;
        var unique = clean;
        for (var n = 2; book.Worksheets.Contains(unique); n++)
        {
            var suffix = " (" + n.ToString(CultureInfo.InvariantCulture) + ")";
            unique = clean[..Math.Min(clean.Length, MaxSheetName - suffix.Length)] + suffix;
        }
        return unique;
    }
}
