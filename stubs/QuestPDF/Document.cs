// A stand-in for QuestPDF (not served): documents, pages, and their output as PDF or PNG.

using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public static class Document
{
    public static IDocument Create(Action<IDocumentContainer> handler) => new Composer(handler);
}

/// <summary>One set of pages: size, margin, direction, default text style, and the header, content and footer slots.</summary>
public sealed class PageDescriptor
{
    internal PageSize Paper = PageSizes.A4;
    internal float Margins;
    internal string Color = "#FFFFFF";
    internal bool Rtl;
    internal TextStyle Style = TextStyle.Default;
    internal readonly Slot Top = new(), Body = new(), Bottom = new();

    public void Size(PageSize size) => Paper = size;
    public void Margin(float value) => Margins = value;
    public void PageColor(string color) => Color = color;
    public void ContentFromRightToLeft() => Rtl = true;
    public void ContentFromLeftToRight() => Rtl = false;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(Style);
    public IContainer Header() => Top;
    public IContainer Content() => Body;
    public IContainer Footer() => Bottom;
}

public static class GenerateExtensions
{
    public static byte[] GeneratePdf(this IDocument document)
    {
        using var stream = new MemoryStream();
        using (var pdf = SKDocument.CreatePdf(stream, SKDocumentPdfMetadata.Default))
        {
            ((Composer)document).Render(size => pdf.BeginPage(size.Width, size.Height), () => pdf.EndPage());
            pdf.Close();
        }
        return stream.ToArray();
    }

    /// <summary>One PNG per page, sized points × dpi / 72 rounded up.</summary>
    public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings settings)
    {
        var images = new List<byte[]>();
        SKSurface? surface = null;
        var scale = settings.RasterDpi / 72f;
        ((Composer)document).Render(size =>
        {
            surface = SKSurface.Create(new SKImageInfo((int)Math.Ceiling(size.Width * scale), (int)Math.Ceiling(size.Height * scale)));
            surface.Canvas.Scale(scale);
            return surface.Canvas;
        }, () =>
        {
            using var image = surface!.Snapshot();
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            images.Add(png.ToArray());
            surface.Dispose();
        });
        return images;
    }
}

/// <summary>
/// Lays the pages out: each page draws the header at the top, the footer at the bottom and as much
/// content as fits between, until the content is done. A first pass without drawing counts the pages
/// for TotalPages; the second draws. Each pass builds the tree afresh from the callers' handlers.
/// </summary>
internal sealed class Composer(Action<IDocumentContainer> handler) : IDocument, IDocumentContainer
{
    private readonly List<PageDescriptor> _sets = new();

    public void Page(Action<PageDescriptor> page)
    {
        var set = new PageDescriptor();
        page(set);
        _sets.Add(set);
    }

    public void Render(Func<SKSize, SKCanvas> begin, Action end) => Pass(begin, end, Pass(null, null, 0));

    private int Pass(Func<SKSize, SKCanvas>? begin, Action? end, int total)
    {
        _sets.Clear();
        handler(this);
        var c = new Ctx { Total = total };
        using var blind = new SKNoDrawCanvas((int)PageSizes.A4.Height, (int)PageSizes.A4.Height);
        foreach (var set in _sets)
        {
            var inner = new Size(set.Paper.Width - 2 * set.Margins, set.Paper.Height - 2 * set.Margins);
            for (var more = true; more;)
            {
                c.Page++;
                c.Canvas = begin?.Invoke(new SKSize(set.Paper.Width, set.Paper.Height)) ?? blind;
                (c.Rtl, c.Style) = (set.Rtl, set.Style);
                using (var paint = new SKPaint { Color = SKColor.Parse(set.Color) })
                    c.Canvas.DrawRect(0, 0, set.Paper.Width, set.Paper.Height, paint);
                var head = set.Top.Measure(c, inner);
                var foot = set.Bottom.Measure(c, inner);
                var room = new Size(inner.W, inner.H - head.H - foot.H);
                var body = set.Body.Measure(c, room);
                if (body.Kind == Fit.Wrap)
                    throw new InvalidOperationException($"The content of page {c.Page} does not fit on the page (header {head.H}, footer {foot.H}, room {room.H}).");
                c.At(set.Margins, set.Margins, () =>
                {
                    set.Top.Draw(c, new(inner.W, head.H));
                    c.At(0, head.H, () => set.Body.Draw(c, room));
                    c.At(0, inner.H - foot.H, () => set.Bottom.Draw(c, new(inner.W, foot.H)));
                });
                set.Top.Reset();
                set.Bottom.Reset();
                more = body.Kind != Fit.Full;
                end?.Invoke();
            }
        }
        return c.Page;
    }
}
