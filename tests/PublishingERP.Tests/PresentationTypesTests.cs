using ClosedXML.Excel;
using PublishingERP.Domain;
using PublishingERP.Presentation;

namespace PublishingERP.Tests;

/// <summary>
/// The formats the view models hand on: the Excel workbook of the opening stock and the reports,
/// the EAN-13 bars of a label, and the QR code a phone reads.
/// </summary>
public sealed class PresentationTypesTests
{
    [Fact]
    public void TheOpeningStockTemplateIsAWorkbookThatReadsBackFilledIn()
    {
        using var office = new Office();
        var s = office.Session;
        s.Do(s.MasterData.SaveItem, new StockItem("B-1", "ديوان", StockItemKind.Book, Isbn: "9780306406157"));
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        try
        {
            OpeningStockImport.WriteTemplate(s, path);
            // What a user types into the template: the quantity and value of the listed item.
            using (var book = new XLWorkbook(path))
            {
                book.Worksheet(1).Cell(2, 5).Value = 12;
                book.Worksheet(1).Cell(2, 6).Value = 30.5;
                book.Save();
            }

            var row = Assert.Single(OpeningStockImport.Read(s, path));
            Assert.Equal((2, "B-1", 12m, 30.5m), (row.Row, row.ItemId, row.Quantity, row.Value));
            Assert.NotNull(s.Kernel.Inventory.FindLocation(row.LocationId));

            File.WriteAllText(path, "not a workbook");
            var unreadable = Assert.Throws<DomainException>(() => OpeningStockImport.Read(s, path));
            Assert.Equal(Texts.Format("OpeningStock.Xlsx.Unreadable", Display.Isolate(Path.GetFileName(path))), unreadable.Message);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void XlsxKeepsNumbersTextsAndBlankRowsWhereTheyWere()
    {
        using var file = new MemoryStream();
        Xlsx.Write(file,
        [
            new XlsxSheet("Balances", [["Item", "Quantity"], ["B-1", 1250.5m], [], ["=1+1", 3]], [18.0, 12]),
            new XlsxSheet("Notes", [["A note"]], [110.0]) { IsNotes = true },
        ]);

        file.Position = 0;
        var rows = Xlsx.ReadSheet(file, "Balances");

        Assert.Equal(["Item", "Quantity"], rows[0]);
        Assert.Equal(["B-1", "1250.5"], rows[1]);
        // A blank row stays, so each row's index still gives its number in the sheet.
        Assert.Empty(rows[2]);
        // A text that looks like a formula stays the text it was.
        Assert.Equal(["=1+1", "3"], rows[3]);
    }

    [Fact]
    public void Ean13GivesTheIsbnItsCheckDigitAndBars()
    {
        // ISBN-10 0-306-40615-2 is 978-0-306-40615-7; a wrong check digit makes no barcode.
        Assert.Equal("9780306406157", Ean13.Digits("0-306-40615-2"));
        Assert.Null(Ean13.Bars("978-0-306-40615-8"));
        // 4 006381 333931: first digit 4 sets the left half to A B A A B B.
        Assert.Equal("101" + "0001101" + "0100111" + "0101111" + "0111101" + "0001001" + "0110011" + "01010"
                     + "1000010" + "1000010" + "1000010" + "1110100" + "1000010" + "1100110" + "101",
            Ean13.Bars("4006381333931"));
    }

    [Fact]
    public void QrCodeDrawsAVersionOneSymbolWithItsFinderPatterns()
    {
        var m = QrCode.Encode("HELLO WORLD", null);

        // Version 1 is 21 modules a side, with four light modules of margin all round.
        Assert.Equal(29, m.GetLength(0));
        Assert.Equal(29, m.GetLength(1));
        Assert.False(m[0, 0]);
        foreach (var (row, col) in new[] { (4, 4), (4, 18), (18, 4) })
            for (var y = 0; y < 7; y++)
                for (var x = 0; x < 7; x++)
                {
                    // A 7×7 dark frame, a light ring, a dark 3×3 centre.
                    var ring = Math.Max(Math.Abs(y - 3), Math.Abs(x - 3));
                    Assert.Equal(ring != 2, m[row + y, col + x]);
                }
    }
}
