// A stand-in for QuestPDF (not served): text styles, the text descriptors, and the paragraph element.

using QuestPDF.Drawing;
using QuestPDF.Elements;
using SkiaSharp;

namespace QuestPDF.Infrastructure
{
    /// <summary>A text style; unset values come from the style beneath (page, then text block, then span).</summary>
    public sealed record TextStyle
    {
        internal string? Family { get; init; }
        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal int? Weight { get; init; }

        internal static readonly TextStyle Default = new();

        public TextStyle FontFamily(string family) => this with { Family = family };
        public TextStyle FontSize(float size) => this with { Size = size };
        public TextStyle FontColor(string color) => this with { Color = color };

        internal TextStyle Over(TextStyle under) => new()
        {
            Family = Family ?? under.Family, Size = Size ?? under.Size, Color = Color ?? under.Color, Weight = Weight ?? under.Weight,
        };
    }
}

namespace QuestPDF.Fluent
{
    using QuestPDF.Infrastructure;

    /// <summary>Styles one span of text. It changes the span in place, so a kept descriptor can still restyle it.</summary>
    public class TextSpanDescriptor
    {
        internal readonly TextSpan Span;
        internal readonly TextBlock Block;

        internal TextSpanDescriptor(TextBlock block, TextSpan span) => (Block, Span) = (block, span);

        private TextSpanDescriptor Style(Func<TextStyle, TextStyle> change)
        {
            Span.Style = change(Span.Style);
            return this;
        }

        public TextSpanDescriptor Bold() => Style(s => s with { Weight = 700 });
        public TextSpanDescriptor SemiBold() => Style(s => s with { Weight = 600 });
        public TextSpanDescriptor FontSize(float size) => Style(s => s.FontSize(size));
        public TextSpanDescriptor FontColor(string color) => Style(s => s.FontColor(color));

        /// <summary>Keeps at most that many lines; cut text ends in the ellipsis.</summary>
        public TextSpanDescriptor ClampLines(int maxLines, string ellipsis = "…")
        {
            (Block.MaxLines, Block.Ellipsis) = (maxLines, ellipsis);
            return this;
        }
    }

    /// <summary>Builds a paragraph of spans, page numbers among them.</summary>
    public sealed class TextDescriptor
    {
        internal readonly TextBlock Block = new();

        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Block.Default = style(Block.Default);

        public TextSpanDescriptor Span(string text) => Block.Add(text, 't');

        public void CurrentPageNumber() => Block.Add("", 'p');

        public void TotalPages() => Block.Add("", 'n');
    }
}

namespace QuestPDF.Elements
{
    using QuestPDF.Fluent;
    using QuestPDF.Infrastructure;

    /// <summary>Kind: 't' text, 'p' the current page number, 'n' the page count.</summary>
    internal sealed class TextSpan(string text, char kind)
    {
        public readonly string Text = text;
        public readonly char Kind = kind;
        public TextStyle Style = TextStyle.Default;
    }

    /// <summary>
    /// A paragraph: wrapped at spaces to the width, each line ordered by ICU's bidi and shaped by HarfBuzz.
    /// Its base direction is that of its first strong character (the container's direction when it has
    /// none), and it starts on that side: an English cell in a right-to-left table sits left unless aligned.
    /// A paragraph does not split across pages.
    /// </summary>
    internal sealed class TextBlock : Element
    {
        public readonly List<TextSpan> Spans = new();
        public TextStyle Default = TextStyle.Default;
        public int MaxLines;
        public string Ellipsis = "…";
        private readonly List<((bool, TextStyle, int, int) Key, float Width, Paragraph Made)> _cache = new();

        public TextSpanDescriptor Add(string text, char kind)
        {
            var span = new TextSpan(text, kind);
            Spans.Add(span);
            return new TextSpanDescriptor(this, span);
        }

        private Paragraph Layout(Ctx c, float width)
        {
            // A layout made for a wider slot still holds when its lines fit this one (an aligned block is
            // drawn at the width it measured), so the same breaks are drawn.
            var key = (c.Rtl, c.Style, c.Page, c.Total);
            foreach (var (k, w, made) in _cache)
                if (k == key && (w == width || w > width && made.Width <= width + Plan.Epsilon)) return made;
            var under = Default.Over(c.Style);
            var text = new System.Text.StringBuilder();
            var fmts = new List<Fmt>();
            foreach (var span in Spans)
            {
                var style = span.Style.Over(under);
                var value = span.Kind switch { 'p' => c.Page.ToString(), 'n' => c.Total.ToString(), _ => span.Text };
                text.Append(value);
                fmts.AddRange(Fmt.For(value, style).Each);
            }
            var paragraph = Paragraph.Build(text.ToString(), fmts.ToArray(), Fmt.For("", under).Base, c.Rtl, width, MaxLines, Ellipsis);
            _cache.Add((key, width, paragraph));
            return paragraph;
        }

        public override Plan Measure(Ctx c, Size s)
        {
            var p = Layout(c, s.W);
            return p.Height > s.H + Plan.Epsilon ? Plan.Wrap : Plan.Full(p.Width, p.Height);
        }

        public override void Draw(Ctx c, Size s)
        {
            var p = Layout(c, s.W);
            float y = 0;
            foreach (var line in p.Lines)
            {
                line.Draw(c.Canvas, p.Rtl ? s.W - line.Width : 0, y + line.Ascent);
                y += line.Height;
            }
        }
    }

    /// <summary>A face at a size and colour: what one glyph run is drawn with.</summary>
    internal sealed class Fmt
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<(Face, float, SKColor), Fmt> All = new();
        public readonly Face Face;
        public readonly SKFont Font;
        public readonly SKColor Color;

        private Fmt(Face face, float size, SKColor color)
        {
            (Face, Color) = (face, color);
            Font = new SKFont(face.Typeface, size) { Subpixel = true, LinearMetrics = true, Edging = SKFontEdging.Antialias };
        }

        public static Fmt Of(Face face, float size, SKColor color) => All.GetOrAdd((face, size, color), k => new Fmt(k.Item1, k.Item2, k.Item3));

        /// <summary>One format per UTF-16 unit; characters the family lacks go to a registered face that has them.</summary>
        public static (Fmt[] Each, Fmt Base) For(string text, TextStyle style)
        {
            var weight = style.Weight ?? 400;
            var face = FontManager.Match(style.Family, weight);
            var (size, color) = (style.Size ?? 12, SKColor.Parse(style.Color ?? "#000000"));
            var each = new Fmt[text.Length];
            for (var i = 0; i < text.Length; i++)
            {
                var cp = char.IsSurrogatePair(text, i) ? char.ConvertToUtf32(text, i) : text[i];
                var f = char.IsWhiteSpace(text[i]) || char.GetUnicodeCategory(text, i) == System.Globalization.UnicodeCategory.Format || face.Has(cp)
                    ? face : FontManager.Fallback(cp, weight) ?? face;
                each[i] = Of(f, size, color);
                if (cp > 0xFFFF) each[++i] = each[i - 1];
            }
            return (each, Of(face, size, color));
        }
    }

    internal sealed record Run(Fmt Fmt, ushort[] Glyphs, SKPoint[] Points, string Text, uint[] Clusters, float X);

    /// <summary>One laid-out line: glyph runs left to right, from the line's own left edge.</summary>
    internal sealed class Line(List<Run> runs, float width, float ascent, float descent, float leading)
    {
        public float Width => width;
        public float Ascent => ascent;
        public float Height => ascent + descent + leading;

        /// <summary>Each run carries its text and clusters, so the PDF's text can be searched and copied.</summary>
        public void Draw(SKCanvas canvas, float x, float baseline)
        {
            foreach (var run in runs.Where(r => r.Glyphs.Length > 0))
            {
                var utf8 = System.Text.Encoding.UTF8.GetBytes(run.Text);
                var offsets = new int[run.Text.Length + 1];
                for (var i = 0; i < run.Text.Length; i++)
                    offsets[i + 1] = offsets[i] + run.Text[i] switch { < '\u0080' => 1, < '\u0800' => 2, >= '\uD800' and < '\uDC00' => 4, >= '\uDC00' and < '\uE000' => 0, _ => 3 };
                using var builder = new SKTextBlobBuilder();
                var buffer = builder.AllocatePositionedTextRun(run.Fmt.Font, run.Glyphs.Length, utf8.Length, null);
                buffer.SetGlyphs(run.Glyphs);
                buffer.SetPositions(run.Points);
                buffer.SetText(utf8);
                buffer.SetClusters(run.Clusters.Select(c => (uint)offsets[c]).ToArray());
                using var blob = builder.Build();
                using var paint = new SKPaint { Color = run.Fmt.Color, IsAntialias = true };
                if (blob is not null) canvas.DrawText(blob, x + run.X, baseline, paint);
            }
        }

        /// <summary>Orders the line with bidi at the paragraph's level and shapes each run in its direction.</summary>
        public static Line Shape(string text, Fmt[] fmt, Fmt empty, byte level)
        {
            var runs = new List<Run>();
            float x = 0;
            if (text.Length > 0)
            {
                using var bidi = new Icu.BiDi();
                bidi.SetPara(text, level, null);
                for (var v = 0; v < bidi.CountRuns(); v++)
                {
                    var rtl = bidi.GetVisualRun(v, out var start, out var length) == Icu.BiDi.BiDiDirection.RTL;
                    var pieces = new List<(int A, int B)>();
                    for (var a = start; a < start + length;)
                    {
                        var b = a + 1;
                        while (b < start + length && fmt[b] == fmt[a]) b++;
                        pieces.Add((a, b));
                        a = b;
                    }
                    if (rtl) pieces.Reverse();
                    foreach (var (a, b) in pieces)
                    {
                        var piece = text[a..b];
                        var r = fmt[a].Face.Shape(piece, rtl, fmt[a].Font);
                        runs.Add(new Run(fmt[a], r.Codepoints.Select(g => (ushort)g).ToArray(), r.Points, piece, r.Clusters, x));
                        x += r.Width;
                    }
                }
            }
            var used = fmt.Length > 0 ? fmt.Distinct() : [empty];
            return new Line(runs, x, used.Max(f => -f.Font.Metrics.Ascent), used.Max(f => f.Font.Metrics.Descent), used.Max(f => f.Font.Metrics.Leading));
        }
    }

    internal sealed class Paragraph(List<Line> lines, bool rtl)
    {
        public readonly List<Line> Lines = lines;
        public readonly bool Rtl = rtl;
        public float Width => Lines.Count == 0 ? 0 : Lines.Max(l => l.Width);
        public float Height => Lines.Sum(l => l.Height);

        public static Paragraph Build(string text, Fmt[] fmt, Fmt empty, bool rtl, float width, int maxLines, string ellipsis)
        {
            // The base level follows the first strong character; the container's direction decides for
            // text that has none (numbers, punctuation).
            using var bidi = new Icu.BiDi();
            bidi.SetPara(text, rtl ? Icu.BiDi.DEFAULT_RTL : Icu.BiDi.DEFAULT_LTR, null);
            var level = text.Length == 0 ? (byte)(rtl ? 1 : 0) : bidi.GetParaLevel();
            var levels = text.Length == 0 ? [] : bidi.GetLevels().ToArray();

            // Advances per UTF-16 unit, from shaping each run of one level and one format.
            var advance = new float[text.Length];
            for (var a = 0; a < text.Length;)
            {
                var b = a + 1;
                while (b < text.Length && levels[b] == levels[a] && fmt[b] == fmt[a]) b++;
                var r = fmt[a].Face.Shape(text[a..b], levels[a] % 2 == 1, fmt[a].Font);
                for (var g = 0; g < r.Points.Length; g++)
                    advance[a + r.Clusters[g]] += (g + 1 < r.Points.Length ? r.Points[g + 1].X : r.Width) - r.Points[g].X;
                a = b;
            }

            // Greedy wrapping at spaces; a word wider than the line breaks where it overflows.
            var breaks = new List<(int Start, int End)>();
            for (var start = 0; start < text.Length || breaks.Count == 0;)
            {
                var (end, next, space, w) = (text.Length, text.Length, -1, 0f);
                for (var i = start; i < text.Length; i++)
                {
                    if (text[i] == '\n') { (end, next) = (i, i + 1); break; }
                    w += advance[i];
                    if (char.IsWhiteSpace(text[i])) { space = i + 1; continue; }
                    if (w > width + Plan.Epsilon && i > start)
                    {
                        (end, next) = space > start ? (space, space) : (i, i);
                        break;
                    }
                }
                breaks.Add((start, end));
                start = next;
                if (next >= text.Length) break;
            }

            Line Shape(int start, int end, string tail = "")
            {
                while (end > start && char.IsWhiteSpace(text[end - 1])) end--;
                var f = fmt[start..end];
                if (tail.Length > 0) f = [.. f, .. Enumerable.Repeat(end > start ? fmt[end - 1] : empty, tail.Length)];
                return Line.Shape(text[start..end] + tail, f, empty, level);
            }

            var lines = breaks.Take(maxLines > 0 ? maxLines : int.MaxValue).Select(l => Shape(l.Start, l.End)).ToList();
            if (maxLines > 0 && breaks.Count > maxLines)
            {
                var (start, end) = breaks[maxLines - 1];
                var last = Shape(start, end, ellipsis);
                while (last.Width > width && end > start) last = Shape(start, --end, ellipsis);
                lines[^1] = last;
            }
            return new Paragraph(lines, level % 2 == 1);
        }
    }
}
