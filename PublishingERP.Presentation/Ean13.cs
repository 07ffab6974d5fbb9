using System.Text;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>
/// The EAN-13 barcode of an item's ISBN, as a label prints it: the thirteen digits, and the 95
/// modules of its bars ('1' dark, '0' light, read left to right).
/// </summary>
public static class Ean13
{
    // The seven modules of each digit: set A (odd) and set C (right half); set B is C reversed.
    private static readonly string[] SetA =
        ["0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011"];
    private static readonly string[] SetC =
        ["1110010", "1100110", "1101100", "1000010", "1011100", "1001110", "1010000", "1000100", "1001000", "1110100"];
    // Which of the six left digits take set B, by the first digit ('1' = B), which the bars carry
    // only in this pattern.
    private static readonly string[] Parity =
        ["AAAAAA", "AABABB", "AABBAB", "AABBBA", "ABAABB", "ABBAAB", "ABBBAA", "ABABAB", "ABABBA", "ABBABA"];

    /// <summary>
    /// The thirteen digits, check digit verified: an ISBN-10 becomes its 978 form, and a
    /// twelve-digit UPC-A code is the same bars behind a leading 0. Null for anything that makes
    /// no EAN-13 — nothing, a mistyped number, an EAN-8.
    /// </summary>
    public static string? Digits(string? isbn)
    {
        var code = Barcodes.TryNormalize(isbn);
        return code?.Length switch
        {
            13 => code,
            12 => "0" + code,
            _ => null,
        };
    }

    /// <summary>
    /// The modules: start guard 101, six left digits in sets A/B by the first digit, centre guard
    /// 01010, six right digits in set C, end guard 101. Null where <see cref="Digits"/> is.
    /// </summary>
    public static string? Bars(string? isbn)
    {
        if (Digits(isbn) is not { } digits) return null;
        var parity = Parity[digits[0] - '0'];
        var bars = new StringBuilder(95).Append("101");
        for (var i = 1; i <= 6; i++)
        {
            var a = SetA[digits[i] - '0'];
            // Set B is the mirror of set C.
            bars.Append(parity[i - 1] == 'A' ? a : new string(SetC[digits[i] - '0'].Reverse().ToArray()));
        }
        bars.Append("01010");
        for (var i = 7; i <= 12; i++) bars.Append(SetC[digits[i] - '0']);
        return bars.Append("101").ToString();
    }
}
