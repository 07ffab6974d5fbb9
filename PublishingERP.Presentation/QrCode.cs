using QRCoder;

namespace PublishingERP.Presentation;

/// <summary>
/// A QR code as a grid of modules, for a screen to draw: true is a dark module. The encoding is
/// QRCoder's; the grid carries the four-module light margin a phone's camera needs around it.
/// </summary>
public static class QrCode
{
    /// <summary>
    /// The smallest symbol that holds <paramref name="text"/> at the given error
    /// correction; without one, level M (about 15 % of the code can be lost), the usual level for
    /// a code read off a screen.
    /// </summary>
    public static bool[,] Encode(string text, QRCodeGenerator.ECCLevel? level)
    {
        using var data = QRCodeGenerator.GenerateQrCode(text, level ?? QRCodeGenerator.ECCLevel.M);
        var rows = data.ModuleMatrix;
        var matrix = new bool[rows.Count, rows.Count];
        for (var y = 0; y < rows.Count; y++)
        for (var x = 0; x < rows.Count; x++)
            matrix[y, x] = rows[y][x];
        return matrix;
    }
}
