/*
 * Drives the stock pages through an Office session: item and location cards, single and bulk cover
 * upload, direct and two-step transfers, stocktakes, write-offs and write-off requests, opening
 * stock from a spreadsheet, and the stock reports. Most tests start from Stocked, which loads the
 * demo data and buys a new item into the main warehouse. They then compare quantities, ledger
 * balances and report rows before and after a page command. Cover tests replace the imaging and
 * upload hooks through CoverParts. Tests that write files use a temp folder that finally deletes.
 */
using System.Security.Cryptography;
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Presentation;
using PublishingERP.Printing;
using SkiaSharp;

namespace PublishingERP.Tests;

/// <summary>The stock pages: item and warehouse cards, covers, transfers, counts, write-offs, opening stock and the stock reports.</summary>
public sealed class StockJobsTests
{
    /// <summary>
    /// Main is the warehouse Stocked buys into and transfers leave from. Book and Branch come from
    /// the demo data.
    /// </summary>
    private const string Book = DemoData.BookItem, Main = "WH-MAIN", Branch = DemoData.BranchWarehouse;

    /// <summary>The demo book year, and a second item made on its card and bought into the main warehouse.</summary>
    private static (Office Office, string Item) Stocked()
    {
        var office = new Office();
        DemoData.Populate(office.Session);
        var item = NewItem(office, "دفتر ملاحظات", "6221234567891");
        var s = office.Session;
        // 60 copies at 15 each on credit give the new item 60 in Main and a stock value of 60 × 15
        // = 900, which the valuation report later shows.
        SessionCommands.Do(s, s.Purchases.Buy, new PurchaseInvoice(s.Today, PurchasePayment.Credit, "SUP-PRESS", Main,
            [new PurchaseLine(item, 60, 15)]));
        return (office, item);
    }

    private static string NewItem(Office office, string name, string barcode)
    {
        // Saves an Other-kind item with price 40 and the barcode in the ISBN field, then returns
        // the code the card assigned. The Null check stops the test at a failed save.
        var card = office.Open<ItemCardViewModel>("ItemCard");
        (card.IsOther, card.Name, card.PriceText, card.Isbn) = (true, name, "40", barcode);
        card.Save.Execute(null);
        Assert.Null(card.Error);
        return card.Code;
    }

    /// <summary>A small cover as a scanner or a designer hands it over: a JPEG of one colour.</summary>
    private static byte[] Jpeg(SKColor colour)
    {
        // A 60 by 90 bitmap filled with one colour and encoded at quality 80 gives a small, valid
        // image for the cover path.
        using var bitmap = new SKBitmap(60, 90);
        bitmap.Erase(colour);
        using var image = SKImage.FromBitmap(bitmap);
        return image.Encode(SKEncodedImageFormat.Jpeg, 80).ToArray();
    }

    /// <summary>
    /// The two outside parts a cover passes through: the desktop's imaging (a JPEG for the web, here re-encoded
    /// with SkiaSharp) and the cover host, which answers with where it keeps the file.
    /// </summary>
    private static void CoverParts(Office office, List<string> uploaded)
    {
        office.Shell.CoverImaging = original =>
        {
            // Decode returns null for bytes that are not an image, and that becomes an
            // ArgumentException, so a bad file fails in the imaging step.
            using var bitmap = SKBitmap.Decode(original) ?? throw new ArgumentException("not an image");
            using var image = SKImage.FromBitmap(bitmap);
            return image.Encode(SKEncodedImageFormat.Jpeg, 85).ToArray();
        };
        office.Shell.CoverUploadOverride = (name, jpeg) =>
        {
            // Checks that the bytes begin with the JPEG start marker, proving the imaging hook ran
            // before the upload.
            Assert.Equal([0xFF, 0xD8], jpeg[..2]);
            uploaded.Add(name);
            // The upload hook answers with an address built from the name, the SHA-256 hex of the
            // bytes and their length, which the cover record keeps.
            return new CoverUpload($"https://covers.test/{name}.jpg", Convert.ToHexStringLower(SHA256.HashData(jpeg)), jpeg.Length);
        };
    }

    [Fact]
    public void An_item_and_a_title_card_save_and_the_title_takes_a_cover_chosen_as_a_jpeg()
    {
        using var office = new Office();
        var uploaded = new List<string>();
        CoverParts(office, uploaded);
        var folder = Directory.CreateTempSubdirectory("erp-cover-").FullName;
        try
        {
            var other = NewItem(office, "حقيبة قماش", "6221234567891");
            var card = office.Open<ItemCardViewModel>("ItemCard");
            // An empty card is refused on its missing name, and choosing a cover is refused until
            // the item has been saved once.
            card.Save.Execute(null);
            Assert.Equal("اسم الصنف مطلوب.", card.Error);
            (card.IsBook, card.Name, card.PriceText, card.Isbn) = (true, "رحلة إلى الصحراء", "120", "9789771234562");
            card.ChangeCover.Execute(null);
            Assert.Equal(Texts.Get("Card.Item.SaveBeforeCover"), card.Error);
            card.Save.Execute(null);
            Assert.Null(card.Error);
            var title = card.Code;

            var file = Path.Combine(folder, "cover.jpg");
            File.WriteAllBytes(file, Jpeg(SKColors.DarkRed));
            // PickCover returns the written file instead of opening a file dialog.
            card.PickCover = () => file;
            card.ChangeCover.Execute(null);
            Assert.Null(card.Error);
            Assert.Equal(Texts.Get("Card.Item.CoverSaved"), card.Info);
            Assert.True(card.HasCover);
            // The upload is named by the ISBN, not by the item code.
            Assert.Equal(["9789771234562"], uploaded);

            var s = office.Session;
            Assert.Equal(StockItemKind.Other, s.Kernel.Inventory.FindItem(other)!.Kind);
            var saved = s.Kernel.Inventory.FindItem(title)!;
            Assert.Equal((StockItemKind.Book, 120m), (saved.Kind, saved.SalePrice));
            Assert.Equal(card.CoverUrl, s.Kernel.Covers.Of(title)!.Url);
            // Reload re-reads the session, so the URL still being there shows it was persisted.
            s.Reload();
            Assert.Equal("https://covers.test/9789771234562.jpg", s.Kernel.Covers.Of(title)!.Url);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void Bulk_covers_match_their_files_to_items_by_isbn_and_store_each_on_its_item()
    {
        var (office, item) = Stocked();
        using var _ = office;
        var uploaded = new List<string>();
        CoverParts(office, uploaded);
        var folder = Directory.CreateTempSubdirectory("erp-covers-").FullName;
        try
        {
            var isbn = office.Session.Kernel.Inventory.FindItem(Book)!.Isbn!;
            // The first file is named by the demo book's ISBN, the second by the new item's
            // barcode, and the third matches no item. The text file gets no row at all, so only
            // three rows appear.
            var files = new[] { $"{isbn}.jpg", "6221234567891.jpg", "9780000000002.jpg", "notes.txt" }
                .Select(f => Path.Combine(folder, f)).ToList();
            foreach (var f in files) File.WriteAllBytes(f, Jpeg(SKColors.Navy));
            var page = office.Open<CoversViewModel>("Covers");
            page.PickFiles = () => files;
            page.Choose.Execute(null);
            Assert.Equal([CoverRowState.Ready, CoverRowState.Ready, CoverRowState.Unmatched], page.Rows.Select(r => r.State));
            Assert.Equal(2, page.ReadyCount);

            page.Upload.Execute(null);
            Assert.Null(page.Error);
            // Only the two ready rows upload; the unmatched row keeps its state.
            Assert.Equal(Texts.Format("Covers.AllUploaded", 2), page.Info);
            Assert.Equal([CoverRowState.Uploaded, CoverRowState.Uploaded, CoverRowState.Unmatched], page.Rows.Select(r => r.State));
            var covers = office.Session.Kernel.Covers;
            // The stored URL uses the name CoverNames.Isbn13 gives for the book's ISBN.
            Assert.Equal($"https://covers.test/{CoverNames.Isbn13(isbn)}.jpg", covers.Of(Book)!.Url);
            Assert.NotNull(covers.Of(item));

            // A second Upload finds no Ready rows, because uploaded rows are not sent again.
            page.Upload.Execute(null);
            Assert.Equal(Texts.Get("Covers.NothingToUpload"), page.Error);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void A_warehouse_and_a_consignment_location_save_on_the_location_card()
    {
        using var office = new Office();
        DemoData.Populate(office.Session);
        var card = office.Open<LocationCardViewModel>("Warehouses");
        // Saving with no name is refused.
        card.Save.Execute(null);
        Assert.Equal("اسم الموقع المخزني مطلوب.", card.Error);
        card.Name = "مخزن المرتجعات";
        card.Save.Execute(null);
        Assert.Null(card.Error);
        var store = card.Code;
        // New clears the card for a second location. The consignment location's partner code is
        // stored as its PartnerId.
        card.New.Execute(null);
        (card.IsConsignment, card.Name, card.PartnerCode) = (true, "أمانة لدى الموزع", "D01");
        card.Save.Execute(null);
        Assert.Null(card.Error);

        var inventory = office.Session.Kernel.Inventory;
        Assert.Equal(LocationKind.Own, inventory.Location(store).Kind);
        var consigned = inventory.Location(card.Code);
        Assert.Equal((LocationKind.Consignment, "D01"), (consigned.Kind, consigned.PartnerId));
        Assert.Contains(card.Rows, r => r.Code == store);
    }

    [Fact]
    public void A_direct_transfer_moves_the_stock_and_a_two_step_one_waits_in_transit_until_received()
    {
        var (office, item) = Stocked();
        using var _ = office;
        var s = office.Session;
        var inv = s.Kernel.Inventory;
        // Starting quantities at both ends, so the asserts work on differences whatever the demo
        // amounts are.
        var (book, other) = (inv.QuantityAt(Book, Main), inv.QuantityAt(item, Main));
        var (bookThere, otherThere) = (inv.QuantityAt(Book, Branch), inv.QuantityAt(item, Branch));

        var page = office.Open<StockTransferViewModel>("Transfer");
        (page.FromCode, page.ToCode) = (Main, Branch);
        (page.Lines[0].ItemId, page.Lines[0].QuantityText) = (Book, "10");
        var second = page.Add();
        (second.ItemId, second.QuantityText) = (item, "1000");
        page.Save.Execute(null);
        Assert.StartsWith("السطر 2: رصيد دفتر ملاحظات في المخزن الرئيسي", page.Error);
        second.QuantityText = "5";
        page.Save.Execute(null);
        Assert.Null(page.Error);
        Assert.Equal((book - 10, other - 5), (inv.QuantityAt(Book, Main), inv.QuantityAt(item, Main)));
        Assert.Equal((bookThere + 10, otherThere + 5), (inv.QuantityAt(Book, Branch), inv.QuantityAt(item, Branch)));

        (page.FromCode, page.ToCode, page.TwoStep) = (Main, Branch, true);
        (page.Lines[0].ItemId, page.Lines[0].QuantityText) = (Book, "4");
        (page.Add().ItemId, page.Lines[1].QuantityText) = (item, "3");
        page.Save.Execute(null);
        Assert.Null(page.Error);
        // Two-step: Main drops by 4 books at once but Branch keeps its earlier +10, because the
        // copies wait in the transit location.
        Assert.Equal((book - 14, bookThere + 10), (inv.QuantityAt(Book, Main), inv.QuantityAt(Book, Branch)));
        // Both lines form one dispatch awaiting receipt at Branch.
        var dispatch = Assert.Single(s.Warehouse.InTransit(Branch));
        Assert.Equal(3, inv.QuantityAt(item, WarehouseOperations.TransitLocationId));
        SessionCommands.Do(s, s.Warehouse.ReceiveTransfer, dispatch.Id, s.Today);
        // After receipt Branch holds 10 + 4 more books and 5 + 3 more of the item.
        Assert.Equal((bookThere + 14, otherThere + 8), (inv.QuantityAt(Book, Branch), inv.QuantityAt(item, Branch)));
    }

    [Fact]
    public void A_stocktake_is_counted_saved_for_approval_approved_or_cancelled_and_printed()
    {
        var (office, item) = Stocked();
        using var _ = office;
        var folder = Directory.CreateTempSubdirectory("erp-count-").FullName;
        // The shell and the session both print through QuestPDF to files in the temp folder.
        office.Shell.Print = office.Session.Print = new PrintService(new QuestPdfPrinter(), new FolderPrintOutput(folder));
        try
        {
            var s = office.Session;
            var inv = s.Kernel.Inventory;
            var page = office.Open<StocktakeViewModel>("Stocktake");
            page.LocationId = Main;
            // With no counts entered there is nothing to save for approval.
            page.SaveForApproval.Execute(null);
            Assert.Equal(Texts.Get("Stocktake.NothingCounted"), page.Error);

            var book = inv.QuantityAt(Book, Main);
            // The book is counted two below its quantity on hand, and the item at 61 against the
            // 60 bought, so both lines differ.
            page.Lines.Single(l => l.ItemId == Book).CountedText = (book - 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
            page.Lines.Single(l => l.ItemId == item).CountedText = "61";
            page.Print.Execute(null);
            Assert.Null(page.Error);
            var sheet = string.Concat(PrintingTests.Pages(page.LastPrinted!));
            Assert.Contains(Book, sheet);
            Assert.Contains(item, sheet);

            // Saving for approval changes no stock; the pending draft has both lines.
            page.SaveForApproval.Execute(null);
            Assert.Null(page.Error);
            Assert.Equal(2, page.SelectedPending!.Lines);
            Assert.Equal(book, inv.QuantityAt(Book, Main));
            var stock = s.Kernel.Mapping.Resolve("Inventory.Books");
            // The expected change is +1 item at its average cost, which is 15 from its purchase,
            // and −2 books at the book's average cost, all on the books stock account that both
            // resolve to.
            var (value, difference) = (s.Kernel.Ledger.BalanceOf(stock), inv.AverageCost(item) - 2 * inv.AverageCost(Book));
            page.Approve.Execute(null);
            Assert.Null(page.Error);
            Assert.Empty(page.Pending);
            Assert.Equal((book - 2, 61m), (inv.QuantityAt(Book, Main), inv.QuantityAt(item, Main)));
            // Approval sets stock to the counts and posts the difference, rounded to the
            // currency's decimals.
            Assert.Equal(s.Currency.Round(value + difference), s.Kernel.Ledger.BalanceOf(stock));

            page.Lines.Single(l => l.ItemId == item).CountedText = "50";
            page.SaveForApproval.Execute(null);
            // A second draft counting 50 is cancelled, so the item stays at 61 and nothing is
            // pending.
            page.CancelDraft.Execute(null);
            Assert.Null(page.Error);
            Assert.Equal(Texts.Get("Stocktake.Cancelled"), page.Info);
            Assert.Empty(s.Stocktakes.Pending());
            Assert.Equal(61m, inv.QuantityAt(item, Main));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void A_direct_write_off_takes_the_copies_out_at_cost_and_needs_a_reason()
    {
        var (office, _) = Stocked();
        using var __ = office;
        var s = office.Session;
        var before = s.Kernel.Inventory.QuantityAt(Book, Main);
        // Counts posted ADJ documents, so each write-off can be seen as its own adjustment.
        int Adjustments() => s.Kernel.Documents.All.Count(d => d.Type.Code == "ADJ" && d.Status == DocumentStatus.Posted);
        var adjustments = Adjustments();
        var stock = s.Kernel.Mapping.Resolve("Inventory.Books");
        var (value, cost) = (s.Kernel.Ledger.BalanceOf(stock), s.Kernel.Inventory.AverageCost(Book));
        var page = office.Open<WriteOffViewModel>("WriteOff");
        page.WarehouseCode = Main;
        page.QuantityText = "3";
        page.Save.Execute(null);
        // Without a reason the save is refused and nothing is posted.
        Assert.Equal(Texts.Get("Pub.ReasonRequired"), page.Error);
        page.Reason = "تلف بالرطوبة";
        page.Save.Execute(null);
        Assert.Null(page.Error);
        // The warehouse stays set after the first save, so the second write-off changes only the
        // quantity and the reason.
        page.QuantityText = "2";
        page.Reason = "نسخ ممزقة";
        page.Save.Execute(null);
        Assert.Null(page.Error);

        Assert.Equal(before - 5, s.Kernel.Inventory.QuantityAt(Book, Main));
        // 3 + 2 copies leave at the book's average cost, so the stock account falls by 5 times
        // that cost across two posted ADJ documents.
        Assert.Equal(value - 5 * cost, s.Kernel.Ledger.BalanceOf(stock));
        Assert.Equal(adjustments + 2, Adjustments());
    }

    [Fact]
    public void Write_off_requests_from_the_warehouse_are_posted_or_rejected_in_the_office()
    {
        var (office, item) = Stocked();
        using var _ = office;
        var s = office.Session;
        var inv = s.Kernel.Inventory;
        var (book, other) = (inv.QuantityAt(Book, Main), inv.QuantityAt(item, Main));
        // Two requests are raised as the warehouse would raise them. They move no stock until they
        // are posted in the office.
        SessionCommands.Do(s, s.Warehouse.RequestWriteOff, Main, s.Today,
            (IReadOnlyList<WriteOffRequestLine>)[new(Book, 2), new(item, 1)], "غلاف ممزق");
        SessionCommands.Do(s, s.Warehouse.RequestWriteOff, Main, s.Today,
            (IReadOnlyList<WriteOffRequestLine>)[new(item, 4)], "بلل");

        var page = office.Open<WriteOffRequestsViewModel>("WriteOffRequests");
        Assert.Equal(2, page.Rows.Count);
        page.PostSelected.Execute(null);
        // Posting with no row selected asks for a row.
        Assert.Equal(Texts.Get("Print.ChooseRow"), page.Error);
        page.Selected = page.Rows.Single(r => r.Reason == "غلاف ممزق");
        page.PostSelected.Execute(null);
        Assert.Null(page.Error);
        // After posting, only the second request remains. Rejecting it removes it without moving
        // stock, so the item drops by 1, not 5.
        page.Selected = Assert.Single(page.Rows);
        page.RejectSelected.Execute(null);
        Assert.Null(page.Error);
        Assert.Equal(Texts.Get("WorList.Rejected"), page.Info);

        Assert.Empty(page.Rows);
        Assert.Equal((book - 2, other - 1), (inv.QuantityAt(Book, Main), inv.QuantityAt(item, Main)));
    }

    [Fact]
    public void Opening_stock_comes_from_its_xlsx_template_is_checked_against_the_opening_entry_and_posted()
    {
        using var office = new Office();
        var folder = Directory.CreateTempSubdirectory("erp-ost-").FullName;
        try
        {
            var (first, second) = (NewItem(office, "دفتر", "6221234567891"), NewItem(office, "قلم", "6221234567907"));
            var s = office.Session;
            var books = s.Kernel.Mapping.Resolve("Inventory.Books");
            // An opening entry of 1500 on the books stock account against retained earnings, which
            // the opening stock values must match.
            SessionCommands.Do(s, s.Vouchers.Opening, new JournalVoucher(s.Today, "افتتاح",
                [new VoucherLine(books, 1500m, 0m), new VoucherLine(s.Kernel.Mapping.Resolve("Equity.RetainedEarnings"), 0m, 1500m)]));

            var page = office.Open<OpeningStockViewModel>("OpeningStock");
            // CanPost is true while no opening stock has been posted, and turns false after the
            // save below.
            Assert.True(page.CanPost);
            var template = Path.Combine(folder, "template.xlsx");
            page.PickSavePath = _ => template;
            // SaveTemplate writes the xlsx to the picked path; the test then overwrites it with
            // filled rows.
            page.SaveTemplate.Execute(null);
            Assert.Null(page.Error);

            // Filled as a user fills it in a spreadsheet: quantity and value beside each item.
            var sheets = OpeningStockImport.Template(s);
            // Rows of the first sheet whose first cell is one of the two item codes get a quantity
            // and a value appended: 10 at 1000 and 20 at 400, a total of 1400 against the entry's
            // 1500.
            var rows = sheets[0].Rows.Select(r => r[0] as string == first ? [.. r, 10, 1000] : r[0] as string == second ? [.. r, 20, 400] : r).ToList();
            // The remaining sheets are written back unchanged.
            using (var stream = File.Create(template)) Xlsx.Write(stream, [sheets[0] with { Rows = rows }, .. sheets.Skip(1)]);
            page.PickFile = () => template;
            page.ImportFile.Execute(null);
            Assert.Null(page.Error);
            Assert.Contains(page.Checks, c => !c.Matches);
            page.Save.Execute(null);
            // The 100 shortfall is refused at save.
            Assert.StartsWith("أرصدة المخزون لا تطابق القيد الافتتاحي", page.Error);

            // Raising the second value to 500 gives 1000 + 500 = 1500, so every check matches and
            // the save posts.
            page.Lines.Single(l => l.ItemId == second).ValueText = "500";
            Assert.All(page.Checks, c => Assert.True(c.Matches));
            page.Save.Execute(null);
            Assert.Null(page.Error);
            Assert.False(page.CanPost);
            Assert.Equal((10m, 20m), (s.Kernel.Inventory.QuantityAt(first, Main), s.Kernel.Inventory.QuantityAt(second, Main)));
            // The two values add up to the 1500 of the opening entry.
            Assert.Equal(1500m, s.Kernel.Inventory.InventoryValue(first) + s.Kernel.Inventory.InventoryValue(second));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void Opening_stock_is_refused_for_an_item_that_has_already_moved()
    {
        var (office, item) = Stocked();
        using var _ = office;
        var s = office.Session;
        SessionCommands.Do(s, s.Vouchers.Opening, new JournalVoucher(s.Today, "افتتاح",
            [new VoucherLine(s.Kernel.Mapping.Resolve("Inventory.Books"), 600m, 0m), new VoucherLine(s.Kernel.Mapping.Resolve("Equity.RetainedEarnings"), 0m, 600m)]));
        var page = office.Open<OpeningStockViewModel>("OpeningStock");
        (page.Lines[0].ItemId, page.Lines[0].QuantityText, page.Lines[0].ValueText) = (item, "40", "600");
        page.Save.Execute(null);
        Assert.Equal($"للصنف {item} حركات مخزنية؛ الرصيد الافتتاحي يسبق كل حركة.", page.Error);
        // Nothing is posted.
        Assert.Null(s.OpeningStock.Posted());
    }

    [Fact]
    public void The_stock_reports_show_the_movements_balances_value_slow_and_low_books_adjustments_and_transfers()
    {
        var (office, item) = Stocked();
        using var _ = office;
        var s = office.Session;
        // The item's history is the purchase of 60 and this transfer of 7 to Branch. The write-off
        // below takes the page's default item, which the report values at 80, not the new item.
        SessionCommands.Do(s, s.Transfers.Transfer, new StockTransfer(s.Today, Main, Branch, [new TransferLine(item, 7)], "نقل"));
        var writeOff = office.Open<WriteOffViewModel>("WriteOff");
        (writeOff.WarehouseCode, writeOff.QuantityText, writeOff.Reason) = (Main, "1", "تلف");
        writeOff.Save.Execute(null);
        Assert.Null(writeOff.Error);

        var moves = office.Open<ItemMovementViewModel>("ItemMovement");
        moves.ItemId = item;
        // The balance column runs over all locations: 60 after the purchase, 53 once 7 leave Main,
        // and 60 again when they arrive at Branch, which is the third row's location.
        Assert.Equal(["60", "53", "60"], moves.Rows.Select(r => r.Balance));
        Assert.Equal(Names.Location(s, Branch), moves.Rows[2].Location);
        // Ending the range the day before today excludes every movement, so the summary shows zero
        // rows and zero quantities.
        moves.ToText = Display.Date(s.Today.AddDays(-1));
        moves.Refresh.Execute(null);
        var none = Display.Isolate(Display.AsQuantity(0m));
        Assert.Equal(Texts.Format("Stock.MovementSummary", 0, none, none, none, none), moves.Summary);

        var balances = office.Open<StockBalancesViewModel>("StockBalances");
        // Balances are per location: 7 at Branch and 53 at Main.
        Assert.Equal(["7", "53"], balances.Rows.Where(r => r.Code == item).Select(r => r.Quantity));

        var valuation = office.Open<StockValuationViewModel>("StockValuation");
        var row = valuation.Rows.Single(r => r[0] == item);
        // Column 4 is the item's total of 60 copies, and column 6 is their value, 60 × 15 = 900.
        Assert.Equal(Display.AsQuantity(60), row[4]);
        Assert.Equal(Display.Money(900, s.Currency.Decimals), row[6]);

        var slow = office.Open<SlowBooksViewModel>("SlowBooks");
        Assert.Contains(slow.Rows, r => r[0] == Book);
        Assert.DoesNotContain(slow.Rows, r => r[0] == item);
        slow.NumberText = "0";
        slow.Refresh.Execute(null);
        // A threshold of 0 is refused, and the message carries 1 as the bound.
        Assert.Equal(Texts.Format("Rep.BadNumber", slow.NumberLabel!, 1), slow.Error);

        var low = office.Open<LowStockViewModel>("LowStock");
        Assert.Contains(low.Rows, r => r[0] == item);
        Assert.DoesNotContain(low.Rows, r => r[0] == Book);

        var adjustments = office.Open<StockAdjustmentsViewModel>("StockAdjustments");
        // Without a date filter the register shows two adjustments. From today onwards only the
        // write-off remains, with quantity 1 and value 80.
        Assert.Equal(2, adjustments.Rows.Count);
        adjustments.FromText = Display.Date(s.Today);
        adjustments.Refresh.Execute(null);
        Assert.Equal(("1", Display.Money(80, s.Currency.Decimals)), (Assert.Single(adjustments.Rows)[6], adjustments.Rows[0][7]));

        var transfers = office.Open<TransferRegisterViewModel>("TransferRegister");
        // Likewise, from today onwards only this test's transfer of 7 of the item to Branch
        // remains.
        Assert.Equal(2, transfers.Rows.Count);
        transfers.FromText = Display.Date(s.Today);
        transfers.Refresh.Execute(null);
        var moved = Assert.Single(transfers.Rows);
        Assert.Equal(("دفتر ملاحظات", Names.Location(s, Branch), "7"), (moved[2], moved[4], moved[5]));
    }
}
