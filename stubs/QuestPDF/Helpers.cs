// A stand-in for QuestPDF (not served): the page sizes and colours of QuestPDF.Helpers.

namespace QuestPDF.Helpers;

/// <summary>A paper size in points (1/72 inch).</summary>
public sealed record PageSize(float Width, float Height)
{
    public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
}

/// <summary>ISO sizes in points.</summary>
public static class PageSizes
{
    public static PageSize A4 => new(595.28f, 841.89f);
    public static PageSize A5 => new(419.53f, 595.28f);
}

public static class Colors
{
    public static class Grey
    {
        public const string Lighten5 = "#FAFAFA";
    }
}
