using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop;

// طباعة الفاتورة الحرارية — شاشة صورية تُطبع بمحرك الطباعة في ويندوز (WPF Printing): يعمل مع
// أي طابعة فاتورة مثبّتة في النظام (USB أو شبكة) في .pdf والورق 80/58 مم، دون برامج تعريف خاصة
// — ومن دون مكتبات إضافية. النص كما هو للمحرك فالعربية تترابط تلقائياً، والاتجاه (RTL/LTR)
// يُضبط على اللوحة ذاتها. الخط يُستخرج من مجموعة خطوط المكتبة المضمّنة Almarai.
public static class ThermalPrinter
{
    /// <summary>
    /// Cached after the first read, so the font files are extracted and the family is built once
    /// per process.
    /// </summary>
    private static System.Windows.Media.FontFamily? _font;
    public static System.Windows.Media.FontFamily Font
    {
        get
        {
            if (_font != null) return _font;
            // Regular and Bold faces are extracted to %LocalAppData% and loaded from there as one family.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Briderix", "fonts");
            Directory.CreateDirectory(dir);
            var asm = typeof(PublishingERP.Printing.QuestPdfPrinter).Assembly;
            foreach (var face in new[] { "Almarai-Regular.ttf", "Almarai-Bold.ttf" })
            {
                var path = Path.Combine(dir, face);
                // An existing file is never rewritten, so a face already on disk stays as it is.
                if (File.Exists(path)) continue;
                using var s = asm.GetManifestResourceStream("Fonts." + face);
                // A missing resource is skipped; the family then resolves only the faces that were
                // found.
                if (s == null) continue;
                using var f = File.Create(path);
                s.CopyTo(f);
            }
            // The base URI needs the trailing separator to resolve as a folder, and "./#Almarai"
            // names the family inside it.
            return _font = new System.Windows.Media.FontFamily(new Uri(dir + Path.DirectorySeparatorChar), "./#Almarai");
        }
    }
    /// <summary>
    /// Converts millimetres to WPF units of 1/96 inch, so 72 mm becomes about 272.1 units.
    /// </summary>
    private static double Mm(double mm) => mm * 96.0 / 25.4;

    /// <summary>يبني لوحة الطباعة (DPI الوحدة = 1/96 بوصة عند الطباعة بمقياس 100%).</summary>
    public static FrameworkElement Build(PosPrintout p)
    {
        // Printable width is smaller than the roll: 58 mm paper prints 48 mm and anything else
        // prints 72 mm.
        double paperW = Mm(p.Width == 58 ? 48 : 72);
        double contentW = paperW - Mm(4); // هامش آمان (2 مم لكل جانب)
        // Any width other than 58 gets the 80 mm layout.
        double baseSize = p.Width == 58 ? 10.5 : 12;

        TextBlock Text(string t, bool bold, TextAlignment align) => new()
        {
            Text = t,
            FontFamily = Font,
            FontSize = bold ? baseSize + 1 : baseSize,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Foreground = Brushes.Black,
            TextAlignment = align,
            TextWrapping = TextWrapping.Wrap,
        };

        var panel = new StackPanel { Width = contentW, Background = Brushes.White, FlowDirection = p.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
        // Display mode snaps glyphs to whole pixels, which keeps small text sharp on
        // low-resolution print heads.
        TextOptions.SetTextFormattingMode(panel, TextFormattingMode.Display);
        foreach (PosPrintLine line in p.Lines)
        {
            if (line.Rule)
            {
                panel.Children.Add(new Border { BorderBrush = Brushes.Black, BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 4, 0, 4) });
            }
            else if (line.Barcode)
            {
                // A null result leaves out the bars, and only the caption is printed.
                string? bars = Code128.Bars(line.Text);
                if (bars is not null)
                {
                    // Module width capped at 2 units so the code fits the paper width.
                    double unit = Math.Min(2, (contentW - 8) / bars.Length), h = 40;
                    var dg = new DrawingGroup();
                    for (int bx = 0; bx < bars.Length; bx++)
                        if (bars[bx] == '1') dg.Children.Add(new GeometryDrawing(Brushes.Black, null, new RectangleGeometry(new Rect(bx * unit, 0, unit, h))));
                    // Forced to LTR so the bars are never mirrored under a right-to-left panel.
                    panel.Children.Add(new Image { Source = new DrawingImage(dg), Width = bars.Length * unit, Height = h, Stretch = System.Windows.Media.Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Center, FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0, 6, 0, 2) });
                }
                // Human-readable text under the bars, always LTR.
                panel.Children.Add(new TextBlock { Text = line.Text, FontFamily = Font, FontSize = baseSize - 1, Foreground = Brushes.Black, TextAlignment = TextAlignment.Center, FlowDirection = FlowDirection.LeftToRight });
            }
            else if (line.Amount is null)
            {
                panel.Children.Add(Text(line.Text, line.Bold, line.Center ? TextAlignment.Center : TextAlignment.Left));
            }
            else
            {
                var row = new DockPanel { LastChildFill = true };
                var amount = Text(line.Amount, line.Bold, TextAlignment.Right);
                amount.Margin = new Thickness(6, 0, 0, 0);
                // A figure with no Arabic-block character is shown LTR, so digits and signs keep
                // their order.
                if (!line.Amount.Any(c => c >= '\u0600' && c <= '\u06FF')) amount.FlowDirection = FlowDirection.LeftToRight; // مبلغ لاتيني داخل سطر عربي
                // The dock must be set and the amount added before the text, because LastChildFill
                // gives the remaining width to the last child.
                DockPanel.SetDock(amount, Dock.Right);
                row.Children.Add(amount);
                row.Children.Add(Text(line.Text, line.Bold, TextAlignment.Left)); // البند يمتد فيلتف على العربية (RTL)
                panel.Children.Add(row);
            }
        }
        panel.Children.Add(new Border { Height = Mm(8) }); // هامش السحب/القصّ

        var card = new Border { Width = paperW, Background = Brushes.White, Padding = new Thickness(Mm(2), Mm(1), Mm(2), 0), Child = panel };
        // Measured and arranged here because the element is printed without ever being shown, and
        // an unlaid visual prints empty.
        card.Measure(new Size(paperW, double.PositiveInfinity));
        card.Arrange(new Rect(new Point(), card.DesiredSize));
        card.UpdateLayout();
        return card;
    }

    public static void Print(PosPrintout p)
    {
        FrameworkElement target = Build(p);
        var dlg = new PrintDialog();
        // The dialog is not shown, so the job goes to the default printer and the dialog's default
        // settings.
        dlg.PrintVisual(target, Texts.Get("App.Name.Pos")); // يختار طابعة POS (USB/شبكة) ويُرسل عبر محرك الويندوز
    }
}
