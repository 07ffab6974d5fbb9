namespace PublishingERP.Desktop;

/// <summary>Code 128 bars for the till's receipt barcode: a string of '0' and '1' modules, one per
/// narrowest bar width, quiet zones left to the caller.</summary>
public static class Code128
{
    /// <summary>
    /// Null when the text cannot be encoded (empty, too long, or a character outside Code 128).
    /// </summary>
    public static string? Bars(string text)
    {
        if (string.IsNullOrEmpty(text))
            return null;
        try
        {
            var modules = new ZXing.OneD.Code128Writer().encode(text);
            return new string(modules.Select(dark => dark ? '1' : '0').ToArray());
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
