using System.Globalization;
using System.Text;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// Numbers, dates, and signs in the presented manner — language-independent: always a dot as the
/// decimal separator and Western digits, with negatives in parentheses.
/// </summary>
public static class Display
{
    /// <summary>The statements are grids of figures — zero reads as zero rather than as an empty cell.</summary>
    public static string Statement(decimal amount, int decimals) =>
        amount == 0 ? "0" : Money(amount, decimals);

    /// <summary>
    /// One currency amount with the currency's decimals. Zero shows as nothing here
    /// (Statement is where zero must read zero).
    /// </summary>
    public static string Money(decimal amount, int decimals) =>
        amount == 0 ? "" : Signed(amount, "#,##0." + new string('0', Math.Max(decimals, 0)), trimDot: true);

    /// <summary>A quantity, with up to three decimals.</summary>
    public static string Quantity(decimal quantity) => Signed(quantity, "#,##0.###", trimDot: false);

    /// <summary>
    /// A ratio as a percent, isolated left-to-right so a right-to-left layout cannot reorder it.
    /// </summary>
    public static string Percent(decimal ratio)
    {
        // The sign is shown with parentheses, so the absolute value is formatted; -0.125 renders
        // as (12.5٪), isolated left-to-right.
        var text = (Math.Abs(ratio) * 100).ToString("0.#", CultureInfo.InvariantCulture) + "٪";
        return Isolate(ratio < 0 ? "(" + text + ")" : text);
    }

    /// <summary>The same as <see cref="Quantity"/>, as an extension.</summary>
    public static string AsQuantity(this decimal quantity) => Quantity(quantity);

    /// <summary>
    /// Negatives are formatted as absolute values and wrapped in parentheses; the wrapped form is
    /// isolated so a right-to-left line keeps the parentheses around the number.
    /// </summary>
    private static string Signed(decimal value, string format, bool trimDot)
    {
        // A format with no decimals may leave a trailing dot.
        var text = Math.Abs(value).ToString(format, CultureInfo.InvariantCulture);
        // With zero decimals the format "#,##0." turns 1234 into "1,234.", and the trim removes
        // that dot.
        if (trimDot) text = text.TrimEnd('.');
        return value < 0 ? Isolate("(" + text + ")") : text;
    }

    /// <summary>A date, year first with zero padding.</summary>
    public static string Date(DateOnly date) => date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Wraps the text in LRE…PDF so digits and parentheses stay in order inside right-to-left text;
    /// empty input stays empty, not a bare pair of controls.
    /// </summary>
    public static string Isolate(string text) =>
        string.IsNullOrEmpty(text) ? "" : "\u202A" + text + "\u202C";

    /// <summary>
    /// Places a left-to-right mark before each run of digits, except where the run follows a
    /// comma, a dot or such a mark already.
    /// </summary>
    public static string WindowsDigits(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var t = new StringBuilder(text.Length + 8);
        var before = '\0';
        foreach (var c in text)
        {
            // A mark goes only at the start of a digit run; digits after a comma or dot continue
            // the same number, so 1,234.5 gets one mark.
            var mark = char.IsAsciiDigit(c) && !char.IsAsciiDigit(before)
                && before is not (',' or '.' or '\u200E');
            if (mark) t.Append('\u200E');
            t.Append(c);
            before = c;
        }
        return t.ToString();
    }

    /// <summary>
    /// Western digits where Arabic-Indic or Persian ones were written, with the Arabic decimal and
    /// thousands separators, after removing directional marks and embedding controls.
    /// </summary>
    public static string Western(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        // Directional marks and embedding/isolate controls are removed first, so text produced by
        // Isolate or WindowsDigits parses back.
        text = new string(text.Where(c => c is not ('\u200E' or '\u200F')
            && c is not ((>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069')))
            .ToArray());
        var t = text.ToCharArray();
        // Arabic-Indic and Persian digits map by offset from their zero, e.g. '٣' becomes '3'.
        for (var i = 0; i < t.Length; i++)
            t[i] = t[i] switch
            {
                >= '٠' and <= '٩' => (char)('0' + (t[i] - '٠')),
                >= '۰' and <= '۹' => (char)('0' + (t[i] - '۰')),
                '٫' => '.',
                '٬' => ',',
                var c => c,
            };
        return new string(t);
    }

    /// <summary>
    /// The strict parsing of a date field: year first, in the accepted layouts, after the text is
    /// turned to Western digits.
    /// </summary>
    public static bool TryParseDate(string? text, out DateOnly date) =>
        DateOnly.TryParseExact(
            Western(text ?? "").Trim(),
            ["yyyy/MM/dd", "yyyy/M/d", "yyyy-MM-dd"],
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out date);
}
