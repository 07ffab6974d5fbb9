using System.Diagnostics;
using System.Text.RegularExpressions;
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Presentation;
using PublishingERP.Printing;

namespace PublishingERP.Tests;

/// <summary>
/// Printing as the pages do it: the sample company's activity in an office, the program's PrintService
/// over QuestPdfPrinter writing into a folder, and the PDF read back with poppler (pdftotext, pdftoppm).
/// </summary>
public sealed class PrintingTests : IDisposable
{
    private readonly Office _office = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("erp-print-").FullName;
    private readonly PrintService _print;

    public PrintingTests()
    {
        DemoData.Populate(_office.Session);
        _print = new PrintService(new QuestPdfPrinter(), new FolderPrintOutput(_folder));
        _office.Shell.Print = _office.Session.Print = _print;
    }

    public void Dispose()
    {
        _office.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>Posts a cash sale of the sample book, one copy a line, and prints it from the invoice register.</summary>
    private (Document Invoice, string Pdf) SellAndPrint(int lines, string language)
    {
        var s = _office.Session;
        var (invoice, _, _) = s.Do(s.Sales.Sell, new SalesInvoice(s.Today, SalePayment.Cash, "CUS-001", "WH-MAIN",
            Enumerable.Repeat(new SalesLine(DemoData.BookItem, 1m, 150m, 0m, TaxCategory.Standard), lines).ToList()));
        var register = _office.Open<InvoiceRegisterViewModel>("InvoiceRegister");
        register.Selected = register.Rows.Single(r => r.DocumentId == invoice.Id);
        using (PrintLanguage.Request(language)) register.PrintSelected.Execute(null);
        Assert.Null(register.Error);
        return (invoice, register.LastPrinted!);
    }

    internal static string Run(string tool, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output;
    }

    /// <summary>The PDF's text page by page, without spaces or direction marks, which pdftotext places its own way.</summary>
    internal static string[] Pages(string pdf) => Run("pdftotext", pdf, "-").Split('\f')[..^1].Select(Plain).ToArray();

    /// <summary>
    /// A text as pdftotext gives it back: without spaces and direction marks, and with the two letters of
    /// a lam-alef ligature in right-to-left text swapped (it spreads a ligature's letters left to right).
    /// </summary>
    internal static string Plain(string text) => Regex.Replace(
        new string(text.Where(c => !char.IsWhiteSpace(c) && c is not (>= '\u202A' and <= '\u202E' or '\u200E' or '\u200F')).ToArray()),
        "ل([اأإآ])", "$1ل");

    [Fact]
    public void APostedSalesInvoicePrintsItsCompanyNumberCustomerAndTotalInArabicAndEnglish()
    {
        foreach (var language in new[] { Texts.Arabic, Texts.English })
        {
            var (invoice, pdf) = SellAndPrint(2, language);
            var text = Assert.Single(Pages(pdf));

            Assert.Contains(Plain(_office.Session.Kernel.CompanyName), text);
            Assert.Contains(invoice.Number!, text);
            Assert.Contains(Plain(_office.Session.Kernel.Parties.Find("CUS-001")!.Name), text);
            Assert.Contains(Display.Money(invoice.Total, _office.Session.Currency.Decimals), text);
            Assert.Contains(Plain(Texts.In(language, "Sale.Customer")), text);
        }
    }

    [Fact]
    public void ALongInvoiceRunsOverPagesEachWithTheHeaderAndItsPageNumber()
    {
        var (invoice, pdf) = SellAndPrint(60, Texts.English);
        var pages = Pages(pdf);
        var book = Plain(_office.Session.Kernel.Inventory.FindItem(DemoData.BookItem)!.Name);

        // The lines run over pages, each page of lines under the table's own header.
        Assert.True(pages.Count(p => p.Contains(book)) > 1);
        Assert.All(pages.Where(p => p.Contains(book)), p => Assert.Contains(Plain(Texts.In(Texts.English, "Col.Item")), p));
        for (var i = 0; i < pages.Length; i++)
        {
            Assert.Contains(invoice.Number!, pages[i]);
            Assert.Contains(Plain($"{Texts.In(Texts.English, "Print.Page")} {i + 1} {Texts.In(Texts.English, "Print.Of")} {pages.Length}"), pages[i]);
        }
    }

    [Fact]
    public void ThePrintSetupPreviewIsAPngOfThePageAt110Dpi()
    {
        var png = _office.Open<PrintSetupViewModel>("PrintSetup").PreviewImage;

        Assert.NotNull(png);
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);
        // A4 is 595.28 × 841.89 points: at 110 dpi, 910 × 1287 pixels.
        Assert.Equal((910, 1287), (System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)),
            System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
    }

    [Fact]
    public void LabelsForAnIsbnPrintItsBars()
    {
        var warehouse = new ShellViewModel(_office.Db.Admin, _office.Db.Name, new SystemClock(), Office.Options()) { Face = "warehouse", Print = _print };
        warehouse.Start();
        var store = Office.SignIn(warehouse);
        store.Open("WhLabels");
        var labels = Assert.IsType<WhLabelsViewModel>(store.ActiveDocument?.Content);
        var isbn = _office.Session.Kernel.Inventory.FindItem(DemoData.BookItem)!.Isbn!;
        labels.AddText = isbn;
        labels.AddScanned.Execute(null);
        labels.Print.Execute(null);
        Assert.Null(labels.Error);

        // The sheet in grey at 4 pixels a point: the bars are the band of identical rows at least 20
        // points deep; read back module by module, left to right, they are the ISBN's EAN-13.
        Run("pdftoppm", "-gray", "-r", "288", "-singlefile", labels.LastPrinted!, Path.Combine(_folder, "sheet"));
        var pgm = File.ReadAllBytes(Path.Combine(_folder, "sheet.pgm"));
        var head = System.Text.Encoding.ASCII.GetString(pgm, 0, 20).Split((char[])[' ', '\n'], 5);
        var (width, height) = (int.Parse(head[1]), int.Parse(head[2]));
        string Row(int y) => new(pgm[^(width * (height - y))..][..width].Select(p => p < 128 ? '1' : '0').ToArray());
        var band = Enumerable.Range(0, height).Select(Row).GroupBy(r => r).Where(g => g.Key.Contains('1') && g.Count() >= 80).ToList();
        var bars = Ean13.Bars(isbn)!.Trim('0');

        Assert.Equal(bars, Modules(Assert.Single(band).Key, bars.Length));
    }

    /// <summary>A row of pixels as modules: each dark or light run divided by the module width.</summary>
    private static string Modules(string row, int count)
    {
        var span = row[row.IndexOf('1')..(row.LastIndexOf('1') + 1)];
        return string.Concat(Regex.Matches(span, "1+|0+").Select(m => new string(m.Value[0], (int)Math.Round(m.Length * count / (double)span.Length))));
    }
}
