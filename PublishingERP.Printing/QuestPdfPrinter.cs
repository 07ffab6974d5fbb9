// Renders a print document to PDF or to per-page images with QuestPDF.

using PublishingERP.Domain;
using PublishingERP.Presentation;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace PublishingERP.Printing;

/// <summary>
/// The QuestPDF implementation of the printing port. QuestPDF requires an
/// explicit license choice, so Community is declared once, before any document
/// is generated, and the fonts embedded in this library are registered once per process.
/// </summary>
public sealed class QuestPdfPrinter : IDocumentPrinter
{
    /// <summary>
    /// Read and written only under Gate, so concurrent constructors set up the library once; every
    /// later call returns straight away.
    /// </summary>
    private static bool _ready;
    private static readonly object Gate = new();

    /// <summary>
    /// The default family, used when the style names none that is known. The
    /// fonts are embedded in the library, so every machine prints the same way.
    /// </summary>
    public const string Font = "Almarai";

    private const string Ink = "#1D2433";
    private const string Muted = "#5F6878";
    private const string Rule = "#D8E1E3";
    private const string HeadBg = "#F6F9FC";
    private const string White = "#FFFFFF";

    /// <summary>
    /// Maps the style's font key to a family registered from the embedded fonts. An unknown or
    /// missing key falls back to Font.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Families = new Dictionary<string, string>
    {
        ["almarai"] = "Almarai",
        ["cairo"] = "Cairo",
        ["tajawal"] = "Tajawal",
        ["plex"] = "IBM Plex Sans Arabic",
        ["amiri"] = "Amiri",
    };

    /// <summary>
    /// How one document is rendered: layout decisions resolved once, no QuestPDF types.
    /// </summary>
    private sealed record Look(PrintDocument D, PrintStyle S, string Accent, string Family, float Scale, float Margin, float LogoHeight)
    {
        public bool Modern => S.Template == "modern";
        // Minimal has no header band - only a centred rule.
        public bool Minimal => S.Template == "minimal";
        // Modern always carries the accent; the classic only when asked to.
        public bool AccentHeader => S.AccentTableHeader || Modern;
        /// <summary>
        /// Scales a base point size by the document's Scale. For example, 10 pt at Scale 0.85
        /// becomes 8.5 pt.
        /// </summary>
        public float Size(float points) => points * Scale;

        /// <summary>
        /// The document's presentation, resolved once. The user's font size,
        /// margin and logo size choices set the base; the smaller papers shrink
        /// what those produce, so "Normal" on a small paper is smaller, not the
        /// same. The accent comes from the style's colour.
        /// </summary>
        public static Look Of(PrintDocument d)
        {
            var s = d.Style;
            var compact = d.Page != PrintPage.A4;
            // The three factors multiply. For example, "large" with Amiri on A5 gives 1.12 × 1.12
            // × 0.85 ≈ 1.066, and "normal" on A4 gives 1.
            var scale = (s.FontSize switch { "small" => 0.9f, "large" => 1.12f, _ => 1f })
                * (s.Font == "amiri" ? 1.12f : 1f)  // Amiri runs smaller
                * (d.Page switch { PrintPage.A5Landscape => 0.95f, PrintPage.A5 => 0.85f, _ => 1f });
            // The values are centimetres; the Look below converts them at 28.35 points per cm. Normal on
            // A4 is 1.5 cm ≈ 42.5 pt, and narrow on A5 is 0.8 cm ≈ 22.7 pt.
            var margin = s.Margins switch { "narrow" => compact ? 0.8f : 1f, "wide" => compact ? 1.5f : 2.1f, _ => compact ? 1.1f : 1.5f };
            // For example, a large logo on either A5 paper is 56 × 0.85 = 47.6 pt tall.
            var logoHeight = (s.LogoSize switch { "small" => 28f, "large" => 56f, _ => 40f }) * (compact ? 0.85f : 1f);
            return new Look(d, s, s.Color,
                Families.GetValueOrDefault(s.Font, Font), scale, margin * 28.35f, logoHeight);
        }
    }

    public QuestPdfPrinter()
    {
        lock (Gate)
        {
            // Setup runs once per process, so only the first printer pays for font registration.
            if (_ready) return;
            // The license must be set before any document is generated. Setting it here, ahead of
            // every Build, keeps that order.
            QuestPDF.Settings.License = LicenseType.Community;
            // With system fonts turned off, only the embedded families can be resolved, so output
            // does not depend on what the machine has installed.
            QuestPDF.Settings.UseEnvironmentFonts = false;
            var assembly = typeof(QuestPdfPrinter).Assembly;
            // Only resources whose names start with "Fonts." and end in ".ttf" are registered; the
            // extension check ignores case.
            foreach (var embeddedFont in assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith("Fonts.", StringComparison.Ordinal)
                       && n.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)))
            {
                FontManager.RegisterFont(assembly.GetManifestResourceStream(embeddedFont)!);
            }
            _ready = true;
        }
    }

    public byte[] Pdf(PrintDocument document) => Build(document).GeneratePdf();

    /// <summary>
    /// Returns one PNG per rendered page, in page order, at the given raster resolution.
    /// </summary>
    public IReadOnlyList<byte[]> Images(PrintDocument document, int dpi) => Build(document)
        .GenerateImages(new ImageGenerationSettings { ImageFormat = ImageFormat.Png, RasterDpi = dpi })
        .ToList();

    /// <summary>
    /// A text block that keeps its start edge even when the content holds
    /// directed text: in an RTL column, text beginning with an English word or
    /// number comes out LEFT-aligned on its own, so the column's direction is
    /// not enough - every cell states its alignment explicitly.
    /// </summary>
    private static IContainer Start(IContainer c, PrintDocument d) => d.RightToLeft ? c.AlignRight() : c.AlignLeft();

    private static IContainer End(IContainer c, PrintDocument d) => d.RightToLeft ? c.AlignLeft() : c.AlignRight();

    /// <summary>One label per fixed cell, cut out afterwards.</summary>
    private static IDocument Labels(PrintDocument d)
    {
        // A4 is split into 3 columns × 8 rows = 24 equal cells, which matches the chunk size
        // below. With the page margin at 0, the grid covers the whole sheet.
        var (cellWidth, cellHeight) = (PageSizes.A4.Width / 3, PageSizes.A4.Height / 8);
        var family = Families.GetValueOrDefault(d.Style.Font, Font);
        return Document.Create(container =>
        {
            // Each chunk of up to 24 labels becomes one page. Only the final chunk can be short.
            foreach (var sheet in d.Labels!.Chunk(PrintBuilder.LabelsPerSheet))
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(0);
                    page.PageColor(White);
                    if (d.RightToLeft) page.ContentFromRightToLeft();
                    else page.ContentFromLeftToRight();
                    page.DefaultTextStyle(x => x.FontFamily(family).FontSize(8.5f).FontColor(Ink));

                    page.Content().Column(col =>
                    {
                        for (var r = 0; r < 8; r++)
                        {
                            col.Item().Height(cellHeight).Row(row =>
                            {
                                for (var i = 0; i < 3; i++)
                                {
                                    // Cells fill row by row. For example, row 2, column 1 holds
                                    // label 7.
                                    var index = r * 3 + i;
                                    var cell = row.ConstantItem(cellWidth).Height(cellHeight).Padding(10);
                                    // Cells past the end of a short final sheet stay blank but
                                    // keep their size, so the grid positions stay fixed for
                                    // cutting.
                                    if (index < sheet.Length) Label(cell, sheet[index]);
                                }
                            });
                        }
                    });
                });
            }
        });
    }

    /// <summary>One label's content: title, detail lines, the big figure, the barcode.</summary>
    private static void Label(IContainer c, PrintLabel label)
    {
        c.Column(col =>
        {
            col.Spacing(1.5f);
            col.Item().Text(label.Title).Bold().FontSize(9.5f).ClampLines(2, "…");
            foreach (var line in label.Lines)
                col.Item().Text(line).FontSize(7.5f).FontColor(Muted).ClampLines(1, "…");
            if (label.Emphasis is { Length: > 0 } emphasis)
                col.Item().Text(emphasis).Bold().FontSize(13);
            if (label.Bars is { Length: > 0 } bars)
            {
                // Pinned left-to-right: in an RTL column QuestPDF would otherwise
                // mirror the run of modules.
                col.Item().PaddingTop(2).AlignCenter().ContentFromLeftToRight().Height(26).Row(row =>
                {
                    // One fixed-width cell per module, dark for '1'.
                    foreach (var module in bars)
                        row.ConstantItem(1.15f).Background(module == '1' ? Ink : White);
                });
                // The human-readable text appears only under a drawn barcode. Without bars it is
                // not printed.
                if (label.BarsText is { Length: > 0 } text)
                    col.Item().AlignCenter().Text(text).FontSize(7);
            }
        });
    }

    private static IDocument Build(PrintDocument d)
    {
        // A document with labels is printed only as label sheets; its fields, table and totals are
        // not rendered.
        if (d.Labels is not null) return Labels(d);
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // Layout values are resolved once per document and shared by the header, content
                // and footer.
                var k = Look.Of(d);
                page.Size(d.Page switch
                {
                    PrintPage.A5Landscape => PageSizes.A5.Landscape(),
                    PrintPage.A5 => PageSizes.A5,
                    _ => PageSizes.A4,
                });
                // The page itself has no margin. The header, content and footer each pad by
                // k.Margin, which lets the modern banner's background reach the paper edges.
                page.Margin(0);
                page.PageColor(White);
                if (d.RightToLeft) page.ContentFromRightToLeft();
                else page.ContentFromLeftToRight();
                page.DefaultTextStyle(x => x.FontFamily(k.Family).FontSize(k.Size(10)).FontColor(Ink));

                page.Header().Element(c => Header(c, k));

                page.Content()
                    .PaddingHorizontal(k.Margin)
                    .PaddingVertical(10)
                    .Column(col =>
                    {
                        col.Spacing(10);
                        col.Item().Element(c => Fields(c, k));
                        col.Item().Element(c => Table(c, k));
                        if (d.Totals.Count > 0) col.Item().Element(c => Totals(c, k));
                        if (d.Note is { Length: > 0 } note)
                            col.Item().Text(note).SemiBold().FontSize(k.Size(9.5f));
                        if (d.Signatures.Count > 0)
                            col.Item().PaddingTop(d.Page == PrintPage.A4 ? 28 : 14).Element(c => Signatures(c, k));
                    });

                page.Footer().PaddingHorizontal(k.Margin).PaddingBottom(k.Margin)
                    .Column(col =>
                    {
                        if (d.FooterNote is { Length: > 0 } note)
                            col.Item().PaddingBottom(5).AlignCenter().Text(note).FontSize(k.Size(8.5f)).FontColor(Muted);
                        // The rule and the row are drawn only when there is footer text or a page
                        // number to show.
                        if (d.Footer.Length > 0 || k.S.ShowPageNumber)
                        {
                            col.Item().BorderTop(0.6f).BorderColor(Rule).PaddingTop(4).Row(row =>
                            {
                                row.RelativeItem().Text(d.Footer).FontSize(k.Size(7.5f)).FontColor(Muted);
                                if (k.S.ShowPageNumber)
                                    End(row.ConstantItem(80), d).Text(t =>
                                    {
                                        t.DefaultTextStyle(x => x.FontSize(k.Size(7.5f)).FontColor(Muted));
                                        t.Span(d.PageLabel + " ");
                                        t.CurrentPageNumber();
                                        t.Span(" " + d.OfLabel + " ");
                                        t.TotalPages();
                                    });
                            });
                        }
                    });
            });
        });
    }

    private static void Header(IContainer c, Look k)
    {
        if (k.Minimal) { MinimalHeader(c, k); return; }
        BandHeader(c, k);
    }

    /// <summary>
    /// A logo needs image bytes and a position other than "none".
    /// </summary>
    private static bool HasLogo(Look k) => k.D.Logo is { Length: > 0 } && k.S.LogoPosition != "none";

    /// <summary>
    /// The logo keeps its aspect ratio within a box its height tall and at most 3.2 times as wide.
    /// For example, a 40 pt logo fits inside 128 × 40 pt.
    /// </summary>
    private static void Logo(IContainer c, Look k) => c.Height(k.LogoHeight).MaxWidth(k.LogoHeight * 3.2f)
        .Image(k.D.Logo!).FitArea();

    /// <summary>The organisation's details, aligned for the template; the first line takes the theme's ink.</summary>
    private static void Company(ColumnDescriptor col, Look k, string ink, string muted, Func<IContainer, IContainer> align)
    {
        var d = k.D;
        align(col.Item()).Text(d.Company).Bold().FontSize(k.Size(15)).FontColor(ink);
        if (d.CompanySecond is { Length: > 0 } second)
            align(col.Item()).Text(second).FontSize(k.Size(9.5f)).SemiBold().FontColor(muted);
        if (d.CompanyLine is { Length: > 0 } line)
            align(col.Item()).PaddingTop(2).Text(line).FontSize(k.Size(8)).FontColor(muted);
    }

    /// <summary>
    /// The classic header band and the modern banner: the organisation's details
    /// on the starting side, the title and number at the end, the accent rule
    /// beneath. Modern paints the whole band in the accent instead, with the
    /// text reversed out in white.
    /// </summary>
    private static void BandHeader(IContainer c, Look k)
    {
        var d = k.D;
        var ink = k.Modern ? White : Ink;
        // This is white in ARGB form with alpha E6, a slightly translucent white for secondary
        // text on the accent band.
        var muted = k.Modern ? "#E6FFFFFF" : Muted;
        var title = k.Modern ? White : k.Accent;

        // Modern pads inside the coloured band, so the accent fills the full width; classic pads
        // the same way but paints nothing.
        var frame = k.Modern
            ? c.Background(k.Accent).PaddingHorizontal(k.Margin).PaddingTop(k.Margin * 0.75f).PaddingBottom(12)
            : c.PaddingHorizontal(k.Margin).PaddingTop(k.Margin);

        frame.Column(col =>
        {
            if (HasLogo(k) && k.S.LogoPosition == "center")
                col.Item().PaddingBottom(6).AlignCenter().Element(x => Logo(x, k));

            var band = k.Modern
                ? col.Item()
                : col.Item().BorderBottom(1.5f).BorderColor(k.Accent).PaddingBottom(6);

            band.Row(row =>
            {
                row.Spacing(10);

                // Row items follow the content direction. The "right" logo is added first and
                // "left" after the details, so the items sit relative to the start side, not the
                // fixed paper sides.
                if (HasLogo(k) && k.S.LogoPosition == "right")
                    row.AutoItem().AlignMiddle().Element(x => Logo(x, k));

                row.RelativeItem().AlignMiddle().Column(company => Company(company, k, ink, muted, x => x));

                if (HasLogo(k) && k.S.LogoPosition == "left")
                    row.AutoItem().AlignMiddle().Element(x => Logo(x, k));

                // The title column is narrower only on portrait A5; A4 and A5 landscape both use
                // 200 pt.
                row.ConstantItem(d.Page == PrintPage.A5 ? 130 : 200).AlignMiddle().Column(t =>
                {
                    End(t.Item(), d).Text(d.Title).Bold().FontSize(k.Size(15)).FontColor(title);
                    if (d.Number.Length > 0)
                        End(t.Item(), d).Text(Display.Isolate(d.Number)).FontSize(k.Size(10)).FontColor(muted);
                });
            });

            if (d.HeaderLine is { Length: > 0 } headerLine)
                col.Item().PaddingTop(4).Text(headerLine).FontSize(k.Size(8.5f)).FontColor(muted);
        });
    }

    /// <summary>The minimal sheet: logo and details stacked, then a centred rule and the title.</summary>
    private static void MinimalHeader(IContainer c, Look k)
    {
        var d = k.D;
        c.PaddingHorizontal(k.Margin).PaddingTop(k.Margin).Column(col =>
        {
            if (HasLogo(k))
            {
                var cell = col.Item().PaddingBottom(6);
                // "right" and "left" map to the start and end edges. In right-to-left documents,
                // start is the right side; in left-to-right documents, it is the left.
                var aligned = k.S.LogoPosition switch
                {
                    "right" => Start(cell, d),
                    "left" => End(cell, d),
                    _ => cell.AlignCenter(),
                };
                aligned.Element(x => Logo(x, k));
            }

            Company(col, k, muted: Muted, ink: Ink, align: x => x.AlignCenter());
            if (d.HeaderLine is { Length: > 0 } headerLine)
                col.Item().AlignCenter().PaddingTop(2).Text(headerLine).FontSize(k.Size(8.5f)).FontColor(Muted);

            col.Item().PaddingTop(8).AlignCenter().Width(110).LineHorizontal(1.5f).LineColor(k.Accent);
            col.Item().PaddingTop(8).AlignCenter().Text(d.Title).Bold().FontSize(k.Size(15)).FontColor(k.Accent);
            if (d.Number.Length > 0)
                col.Item().AlignCenter().Text(Display.Isolate(d.Number)).FontSize(k.Size(10)).FontColor(Muted);
        });
    }

    private static void Fields(IContainer c, Look k)
    {
        var frame = k.Minimal
            ? c.BorderTop(0.6f).BorderBottom(0.6f).BorderColor(Rule).PaddingVertical(8)
            : c.Background(QuestPDF.Helpers.Colors.Grey.Lighten5).Border(0.6f).BorderColor(Rule).Padding(8);
        frame.Table(t =>
        {
            var d = k.D;
            // Max keeps label columns from shrinking below the base width for small fonts, while
            // large fonts widen them. For example, LTR A4 at 1.12 gives 151.2 pt, and RTL A5 at
            // 0.85 gives 95 × 0.7 = 66.5 pt.
            var labelWidth = (d.RightToLeft ? 95f : 135f)
                * (d.Page == PrintPage.A5 ? 0.7f : 1f) * Math.Max(1f, k.Scale);
            t.ColumnsDefinition(cols =>
            {
                cols.ConstantColumn(labelWidth);
                cols.RelativeColumn();
                cols.ConstantColumn(labelWidth);
                cols.RelativeColumn();
            });
            // Four columns hold two label/value pairs per line. An odd count leaves the last line
            // half filled.
            foreach (var (label, value) in d.Fields)
            {
                t.Cell().PaddingVertical(2).Text(label + ":").SemiBold().FontColor(Muted);
                t.Cell().PaddingVertical(2).PaddingLeft(8).Text(value);
            }
        });
    }

    private static void Table(IContainer c, Look k)
    {
        c.Table(t =>
        {
            var d = k.D;
            var grid = k.S.TableLines == "grid";
            var lines = k.S.TableLines == "horizontal";

            t.ColumnsDefinition(cols =>
            {
                foreach (var col in d.Columns)
                    cols.RelativeColumn(col.Width);
            });

            t.Header(h =>
            {
                foreach (var col in d.Columns)
                {
                    var cell = h.Cell();
                    if (k.AccentHeader) cell = cell.Background(k.Accent);
                    else if (!k.Minimal) cell = cell.Background(HeadBg);
                    // Grid borders take precedence over the minimal underline and the horizontal
                    // rules. Accent headers get accent-coloured borders, so the grid does not show
                    // a pale edge against the fill.
                    if (grid) cell = cell.Border(0.5f).BorderColor(k.AccentHeader ? k.Accent : Rule);
                    else if (k.Minimal && !k.AccentHeader) cell = cell.BorderBottom(1.2f).BorderColor(k.Accent);
                    else if (lines) cell = cell.BorderBottom(1f).BorderColor(Rule);
                    cell = cell.PaddingVertical(5).PaddingHorizontal(4);
                    (col.Numeric ? End(cell, d) : Start(cell, d)).Text(col.Header).Bold().FontColor(k.AccentHeader ? White : Ink);
                }
            });

            var n = 0;
            foreach (var row in d.Rows)
            {
                // The counter advances only when zebra rows are on, so the 2nd, 4th and later rows
                // are shaded.
                var zebra = k.S.ZebraRows && n++ % 2 == 1;
                for (var i = 0; i < d.Columns.Count; i++)
                {
                    var cell = t.Cell();
                    if (zebra) cell = cell.Background("#F9FAFB");
                    if (grid) cell = cell.Border(0.5f).BorderColor(Rule);
                    else if (lines) cell = cell.BorderBottom(0.5f).BorderColor(Rule);
                    cell = cell.PaddingVertical(4).PaddingHorizontal(4);
                    (d.Columns[i].Numeric ? End(cell, d) : Start(cell, d)).Text(i < row.Count ? row[i] : "");
                }
            }
        });
    }

    private static void Totals(IContainer c, Look k)
    {
        // The totals block has a fixed width and sits on the end side, under the numeric columns.
        End(c, k.D).Width(k.D.Page == PrintPage.A5 ? 200 : 250).Table(t =>
        {
            var d = k.D;
            t.ColumnsDefinition(cols =>
            {
                cols.RelativeColumn();
                cols.ConstantColumn(d.Page == PrintPage.A5 ? 80 : 100);
            });
            for (var i = 0; i < d.Totals.Count; i++)
            {
                var last = i == d.Totals.Count - 1;
                var (label, value) = d.Totals[i];
                // Only the modern template fills the grand-total row with the accent. The classic
                // and minimal templates with AccentTotal colour only the value text (see
                // valueText below).
                var lit = last && k.S.AccentTotal && k.Modern;
                // Only the last row gets a background: the accent when lit, none on minimal, and
                // otherwise the header tint.
                var background = !last ? White : lit ? k.Accent
                    : k.Minimal ? White : HeadBg;
                // Each call adds a new cell. The label cell must be created before the value cell
                // so the two land in their columns.
                IContainer Cell() => t.Cell().Background(background)
                    .BorderBottom(last ? 0f : 0.5f).BorderColor(Rule)
                    .PaddingVertical(last ? 4f : 3f).PaddingHorizontal(4f);
                var labelText = Cell().Text(label).FontColor(lit ? White : Ink);
                var valueText = End(Cell(), d).Text(value).FontColor(lit ? White : last && k.S.AccentTotal ? k.Accent : Ink);
                if (last) { labelText.Bold(); valueText.Bold(); }
            }
        });
    }

    private static void Signatures(IContainer c, Look k) => c.Row(row =>
    {
        // Signature boxes share the width equally. For example, three labels each get a third,
        // minus the 24 pt gaps.
        row.Spacing(24);
        foreach (var label in k.D.Signatures)
            row.RelativeItem().Column(col =>
            {
                col.Item().AlignCenter().Text(label).SemiBold();
                // The 26 pt gap above the line leaves room for a handwritten signature.
                col.Item().PaddingTop(26).LineHorizontal(0.6f).LineColor(Muted);
            });
    });
}
