// A stand-in for QuestPDF (not served): the layout engine's element tree. Each element measures itself
// against the space it is offered (nothing fits / part fits, more on the next page / all fits) and draws
// into that space at the canvas origin; elements that span pages keep their progress between pages.

using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

internal readonly record struct Size(float W, float H);

internal enum Fit { Wrap, Partial, Full }

internal readonly record struct Plan(Fit Kind, float W, float H)
{
    /// <summary>Float sums (eight label rows of A4/8) may overshoot by a hair; that still fits.</summary>
    public const float Epsilon = 0.01f;
    public static readonly Plan Wrap = new(Fit.Wrap, 0, 0);
    public static Plan Full(float w, float h) => new(Fit.Full, w, h);
}

/// <summary>What flows down the tree while measuring and drawing: canvas, direction, text style, page numbers.</summary>
internal sealed class Ctx
{
    public SKCanvas Canvas = null!;
    public bool Rtl;
    public TextStyle Style = TextStyle.Default;
    public int Page, Total;

    /// <summary>Draws at an offset, restoring the canvas after.</summary>
    public void At(float x, float y, Action draw)
    {
        Canvas.Save();
        Canvas.Translate(x, y);
        draw();
        Canvas.Restore();
    }
}

internal abstract class Element
{
    public abstract Plan Measure(Ctx c, Size s);
    public abstract void Draw(Ctx c, Size s);
    /// <summary>Forgets page progress, so headers and footers draw again on the next page.</summary>
    public virtual void Reset() { }
}

/// <summary>A container: holds one child, or stays empty (then it takes no space but still paints its slot).</summary>
internal class Slot : Element, IContainer
{
    public Element? Child;
    public override Plan Measure(Ctx c, Size s) => Child?.Measure(c, s) ?? Plan.Full(0, 0);
    public override void Draw(Ctx c, Size s) => Child?.Draw(c, s);
    public override void Reset() => Child?.Reset();

    public T Put<T>(T e) where T : Element
    {
        if (Child is not null) throw new InvalidOperationException("A container holds one child only.");
        Child = e;
        return e;
    }
}

internal sealed class Padding(float left, float top, float right, float bottom) : Slot
{
    private Size Inner(Size s) => new(s.W - left - right, s.H - top - bottom);

    public override Plan Measure(Ctx c, Size s)
    {
        var inner = Inner(s);
        if (inner.W < -Plan.Epsilon || inner.H < -Plan.Epsilon) return Plan.Wrap;
        var p = base.Measure(c, new(Math.Max(0, inner.W), Math.Max(0, inner.H)));
        return p.Kind == Fit.Wrap ? p : p with { W = p.W + left + right, H = p.H + top + bottom };
    }

    public override void Draw(Ctx c, Size s)
    {
        var inner = Inner(s);
        c.At(left, top, () => base.Draw(c, new(Math.Max(0, inner.W), Math.Max(0, inner.H))));
    }
}

/// <summary>Width, Height and MaxWidth: bounds on the child's size.</summary>
internal sealed class Constrain(float minW = 0, float maxW = float.MaxValue, float minH = 0, float maxH = float.MaxValue) : Slot
{
    private Size Inner(Size s) => new(Math.Min(s.W, maxW), Math.Min(s.H, maxH));

    public override Plan Measure(Ctx c, Size s)
    {
        if (minW > s.W + Plan.Epsilon || minH > s.H + Plan.Epsilon) return Plan.Wrap;
        var inner = Inner(s);
        var p = base.Measure(c, inner);
        if (p.Kind == Fit.Wrap && Fixed) p = base.Measure(c, inner with { H = float.MaxValue / 4 }) with { Kind = Fit.Full };
        return p.Kind == Fit.Wrap ? p : p with { W = Math.Clamp(p.W, Math.Min(minW, inner.W), inner.W), H = Math.Clamp(p.H, Math.Min(minH, inner.H), inner.H) };
    }

    /// <summary>
    /// A fixed height (a label cell) keeps its size when its content is taller: the content is drawn
    /// whole and clipped to the box, rather than the sheet failing.
    /// </summary>
    private bool Fixed => minH > 0 && minH == maxH;

    public override void Draw(Ctx c, Size s)
    {
        var inner = Inner(s);
        if (!Fixed || base.Measure(c, inner).Kind != Fit.Wrap) { base.Draw(c, inner); return; }
        c.Canvas.Save();
        c.Canvas.ClipRect(SKRect.Create(0, 0, inner.W, inner.H));
        base.Draw(c, inner with { H = float.MaxValue / 4 });
        c.Canvas.Restore();
    }
}

/// <summary>
/// Shrinks the child to its natural size and places it: horizontally -1 left, 0 centre, 1 right
/// (physical sides, whatever the direction); vertically 0 middle.
/// </summary>
internal sealed class Align(int? horizontal, int? vertical) : Slot
{
    public override void Draw(Ctx c, Size s)
    {
        var p = base.Measure(c, s);
        var w = horizontal is null ? s.W : Math.Min(p.W, s.W);
        var h = vertical is null ? s.H : Math.Min(p.H, s.H);
        var x = horizontal switch { 0 => (s.W - w) / 2, 1 => s.W - w, _ => 0 };
        var y = vertical == 0 ? (s.H - h) / 2 : 0;
        c.At(x, y, () => base.Draw(c, new(w, h)));
    }
}

/// <summary>Sets the content direction of its subtree: row items, table columns and the start side of text.</summary>
internal sealed class Direction(bool rtl) : Slot
{
    private T With<T>(Ctx c, Func<T> f)
    {
        var was = c.Rtl;
        c.Rtl = rtl;
        try { return f(); } finally { c.Rtl = was; }
    }

    public override Plan Measure(Ctx c, Size s) => With(c, () => base.Measure(c, s));
    public override void Draw(Ctx c, Size s) => With(c, () => { base.Draw(c, s); return 0; });
}

/// <summary>Paints the whole slot it is given, then the child over it.</summary>
internal sealed class Background(string color) : Slot
{
    public override void Draw(Ctx c, Size s)
    {
        using var paint = new SKPaint { Color = SKColor.Parse(color), IsAntialias = false };
        c.Canvas.DrawRect(0, 0, s.W, s.H, paint);
        base.Draw(c, s);
    }
}

/// <summary>Lines on the sides of the slot, centred on its edges; consecutive Border calls fill in one node.</summary>
internal sealed class Border : Slot
{
    public float Left, Top, Right, Bottom;
    public string Color = "#000000";

    public override void Draw(Ctx c, Size s)
    {
        base.Draw(c, s);
        using var paint = new SKPaint { Color = SKColor.Parse(Color), IsAntialias = true };
        void Line(float l, float t, float r, float b, float width) { if (width > 0) c.Canvas.DrawRect(SKRect.Create(l, t, r - l, b - t), paint); }
        Line(-Left / 2, -Top / 2, s.W + Right / 2, Top / 2, Top);
        Line(-Left / 2, s.H - Bottom / 2, s.W + Right / 2, s.H + Bottom / 2, Bottom);
        Line(-Left / 2, -Top / 2, Left / 2, s.H + Bottom / 2, Left);
        Line(s.W - Right / 2, -Top / 2, s.W + Right / 2, s.H + Bottom / 2, Right);
    }
}

/// <summary>A picture scaled uniformly to fit the space (FitArea).</summary>
internal sealed class Picture(SKImage image) : Element
{
    public override Plan Measure(Ctx c, Size s)
    {
        var scale = Math.Min(s.W / image.Width, s.H / image.Height);
        return Plan.Full(image.Width * scale, image.Height * scale);
    }

    public override void Draw(Ctx c, Size s)
    {
        var p = Measure(c, s);
        using var paint = new SKPaint { IsAntialias = true };
        c.Canvas.DrawImage(image, SKRect.Create(0, 0, p.W, p.H), new SKSamplingOptions(SKCubicResampler.Mitchell), paint);
    }
}

/// <summary>A horizontal rule across the slot's width.</summary>
internal sealed class Rule(float thickness) : Element
{
    public string Color = "#000000";
    public override Plan Measure(Ctx c, Size s) => thickness > s.H + Plan.Epsilon ? Plan.Wrap : Plan.Full(0, thickness);

    public override void Draw(Ctx c, Size s)
    {
        using var paint = new SKPaint { Color = SKColor.Parse(Color), IsAntialias = true };
        c.Canvas.DrawRect(0, 0, s.W, thickness, paint);
    }
}
