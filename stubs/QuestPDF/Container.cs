// A stand-in for QuestPDF (not served): the fluent calls on a container, each adding one element to the tree.

using QuestPDF.Elements;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class ImageDescriptor
{
    /// <summary>Scales the image uniformly into the space it is given, which is all the stand-in does.</summary>
    public ImageDescriptor FitArea() => this;
}

public sealed class LineDescriptor
{
    internal readonly Rule Rule;
    internal LineDescriptor(Rule rule) => Rule = rule;

    public LineDescriptor LineColor(string color)
    {
        Rule.Color = color;
        return this;
    }
}

public static class ContainerExtensions
{
    private static T Put<T>(this IContainer c, T e) where T : Element => ((Slot)c).Put(e);

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var d = new ColumnDescriptor();
        handler(d);
        c.Put(new Elements.Column(d));
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var d = new RowDescriptor();
        handler(d);
        c.Put(new Elements.Row(d));
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var d = new TableDescriptor();
        handler(d);
        c.Put(new Elements.Table(d));
    }

    public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);

    public static IContainer Padding(this IContainer c, float value) => c.Put(new Padding(value, value, value, value));
    public static IContainer PaddingHorizontal(this IContainer c, float value) => c.Put(new Padding(value, 0, value, 0));
    public static IContainer PaddingVertical(this IContainer c, float value) => c.Put(new Padding(0, value, 0, value));
    public static IContainer PaddingTop(this IContainer c, float value) => c.Put(new Padding(0, value, 0, 0));
    public static IContainer PaddingBottom(this IContainer c, float value) => c.Put(new Padding(0, 0, 0, value));
    public static IContainer PaddingLeft(this IContainer c, float value) => c.Put(new Padding(value, 0, 0, 0));

    public static IContainer AlignLeft(this IContainer c) => c.Put(new Align(-1, null));
    public static IContainer AlignCenter(this IContainer c) => c.Put(new Align(0, null));
    public static IContainer AlignRight(this IContainer c) => c.Put(new Align(1, null));
    public static IContainer AlignMiddle(this IContainer c) => c.Put(new Align(null, 0));

    public static IContainer Width(this IContainer c, float value) => c.Put(new Constrain(minW: value, maxW: value));
    public static IContainer Height(this IContainer c, float value) => c.Put(new Constrain(minH: value, maxH: value));
    public static IContainer MaxWidth(this IContainer c, float value) => c.Put(new Constrain(maxW: value));

    public static IContainer Background(this IContainer c, string color) => c.Put(new Background(color));

    /// <summary>A Border call straight after another fills in the same border, so one BorderColor colours all its sides.</summary>
    private static IContainer Border(this IContainer c, Action<Border> sides)
    {
        var border = c is Border { Child: null } open ? open : c.Put(new Border());
        sides(border);
        return border;
    }

    public static IContainer Border(this IContainer c, float value) => c.Border(b => b.Left = b.Top = b.Right = b.Bottom = value);
    public static IContainer BorderTop(this IContainer c, float value) => c.Border(b => b.Top = value);
    public static IContainer BorderBottom(this IContainer c, float value) => c.Border(b => b.Bottom = value);
    public static IContainer BorderColor(this IContainer c, string color) => c.Border(b => b.Color = color);

    public static IContainer ContentFromLeftToRight(this IContainer c) => c.Put(new Direction(false));

    public static ImageDescriptor Image(this IContainer c, byte[] data)
    {
        c.Put(new Picture(SKImage.FromEncodedData(data) ?? throw new ArgumentException("The image cannot be decoded.", nameof(data))));
        return new ImageDescriptor();
    }

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness) => new(c.Put(new Rule(thickness)));

    public static TextSpanDescriptor Text(this IContainer c, string text) => c.Put(new TextBlock()).Add(text, 't');

    public static void Text(this IContainer c, Action<TextDescriptor> content)
    {
        var d = new TextDescriptor();
        content(d);
        c.Put(d.Block);
    }
}
