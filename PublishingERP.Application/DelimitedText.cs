using System.Globalization;

using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// قارئ نص مفصول عام: يقرأ CSV و TSV والمفصول بفاصلة منقوطة بمنطق واحد، ويصلح للصق الجداول من الشاشة.
/// </summary>
public static class DelimitedText
{
    public static IReadOnlyList<DelimitedRow> Read(string? text)
    {
        var rows = new List<DelimitedRow>();
        int number = 0;
        // Normalizing CRLF first keeps a trailing carriage return out of the last cell.
        foreach (string raw in (text ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            // Numbering counts blank lines too, so row numbers match the pasted text's line
            // positions.
            number++;
            if (raw.Trim().Length == 0) continue;
            rows.Add(new DelimitedRow(number, Split(raw)));
        }
        return rows;
    }

    /// <summary>يعرف ما إذا كان السطر الأول عنواناً لا بياناً.</summary>
    public static bool LooksLikeHeader(DelimitedRow row, Func<string, bool> firstCellIsData) =>
        row.Number == 1 && !firstCellIsData(row[0]);

    private static List<string> Split(string row)
    {
        // Delimiter is chosen per line with tab first, then semicolon, then comma; characters
        // inside quoted cells are not considered.
        char delimiter = HasUnquoted(row, '\t') ? '\t' : HasUnquoted(row, ';') ? ';' : ',';
        var cells = new List<string>();
        var current = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < row.Length; i++)
        {
            char c = row[i];
            if (c == '"')
            {
                // A doubled quote inside a quoted cell yields one literal quote; quotes are never
                // kept as cell delimiters.
                if (quoted && i + 1 < row.Length && row[i + 1] == '"') { current.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (c == delimiter && !quoted) { cells.Add(current.ToString().Trim()); current.Clear(); }
            else current.Append(c);
        }
        // The last cell is always added, so an empty line would yield one empty cell and a
        // trailing delimiter yields a final empty cell.
        cells.Add(current.ToString().Trim());
        return cells;
    }

    private static bool HasUnquoted(string row, char target)
    {
        bool quoted = false;
        foreach (char c in row)
        {
            if (c == '"') quoted = !quoted;
            else if (c == target && !quoted) return true;
        }
        return false;
    }

    /// <summary>A comma stands only between groups of three digits, as a thousands separator.</summary>
    private static readonly System.Text.RegularExpressions.Regex ThousandsGrouped = new(@"^[-+]?\d{1,3}([,٬]\d{3})+(\.\d*)?$");

    /// <summary>يقرأ رقماً بعد حذف فواصل الآلاف اللاتينية والعربية، والخلية الفارغة صفر.</summary>
    public static decimal Number(string? text, int line, string what)
    {
        // A comma is never read as a decimal separator: "1,500" is 1500, while "1,5" is refused
        // rather than read as 15.
        string t = (text ?? "").Replace(",", "").Replace("٬", "").Trim();
        if (t.Length == 0) return 0;
        if (!decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value)
            || (text!.Contains(',') && !ThousandsGrouped.IsMatch(text.Trim())))
            throw new DomainException($"السطر {line}: {what} غير مقروء «{text}».");
        return value;
    }
}
