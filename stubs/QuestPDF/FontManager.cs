// A stand-in for QuestPDF (not served): FontManager, and the registry of faces the text engine draws with.

using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace QuestPDF.Drawing;

/// <summary>Registers fonts from streams; text asks it for a family at a weight.</summary>
public static class FontManager
{
    private static readonly object Gate = new();
    private static readonly List<Face> Faces = new();

    /// <summary>Reads a TrueType/OpenType font; its family name and weight come from the font itself.</summary>
    public static void RegisterFont(Stream stream)
    {
        using var data = SKData.Create(stream);
        var typeface = SKTypeface.FromData(data) ?? throw new ArgumentException("The stream holds no font.", nameof(stream));
        lock (Gate) Faces.Add(new Face(typeface));
    }

    /// <summary>
    /// The registered face of the family nearest the weight (400 regular, 600 semibold, 700 bold);
    /// an unknown family falls back to the first registered one, and with UseEnvironmentFonts to the
    /// system default.
    /// </summary>
    internal static Face Match(string? family, int weight)
    {
        lock (Gate)
        {
            var same = Faces.Where(f => string.Equals(f.Typeface.FamilyName, family, StringComparison.OrdinalIgnoreCase)).ToList();
            if (same.Count == 0 && Faces.Count > 0 && !Settings.UseEnvironmentFonts)
                same = Faces.Where(f => f.Typeface.FamilyName == Faces[0].Typeface.FamilyName).ToList();
            if (same.Count == 0)
            {
                var system = new Face(SKTypeface.FromFamilyName(family, (SKFontStyleWeight)weight, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright) ?? SKTypeface.Default);
                Faces.Add(system);
                return system;
            }
            return same.OrderBy(f => Math.Abs(f.Typeface.FontWeight - weight)).ThenByDescending(f => f.Typeface.FontWeight).First();
        }
    }

    /// <summary>The first registered face that has a glyph for the code point, for text the chosen family lacks.</summary>
    internal static Face? Fallback(int codePoint, int weight)
    {
        lock (Gate)
            return Faces.Where(f => f.Has(codePoint))
                .OrderBy(f => Math.Abs(f.Typeface.FontWeight - weight)).FirstOrDefault();
    }
}

/// <summary>One registered typeface with its HarfBuzz shaper.</summary>
internal sealed class Face(SKTypeface typeface)
{
    public SKTypeface Typeface { get; } = typeface;
    private readonly SKShaper _shaper = new(typeface);
    private readonly SKFont _probe = new(typeface);

    public bool Has(int codePoint) => _probe.ContainsGlyph(codePoint);

    /// <summary>Shapes one run in the given direction; clusters are UTF-16 offsets into the run.</summary>
    public SKShaper.Result Shape(string text, bool rtl, SKFont font)
    {
        using var buffer = new HarfBuzzSharp.Buffer();
        buffer.AddUtf16(text);
        buffer.GuessSegmentProperties();
        buffer.Direction = rtl ? HarfBuzzSharp.Direction.RightToLeft : HarfBuzzSharp.Direction.LeftToRight;
        lock (_shaper) return _shaper.Shape(buffer, font);
    }
}
