/*
 * Drives the publishing and author pages of the workspace over an office seeded with the sample
 * company's activity plus a second book, and checks what each page posts or shows. Each test opens
 * a page by its id through Office.Open, fills its text fields, executes a command, then checks the
 * page's Error or Info and the documents, stock and balances in the session's kernel. The
 * constructor's order matters: sample data first, then the second book, then printing redirected
 * into a temporary folder that Office deletes on Dispose. The small helpers format amounts, find
 * the newest document of a type, read stock on hand and place print orders through their page.
 */
using System.Globalization;
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Presentation;
using PublishingERP.Printing;

namespace PublishingERP.Tests;

/// <summary>
/// The publishing and author jobs as a user runs them from the ribbon: the sample company's activity, a second
/// book beside the sample one, each page opened by its id, its fields filled and its button pressed.
/// </summary>
public sealed class PublishingJobsTests : IDisposable
{
    /// <summary>
    /// The stock item id of the second book. The pages' EditionCode fields are given this item id,
    /// not the edition code ED-002.
    /// </summary>
    public const string Book2 = "ITM-ED-002";

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own database and print
    /// folder.
    /// </summary>
    private readonly Office _office = new();
    private readonly string _folder;

    public PublishingJobsTests()
    {
        // SecondBook's book card names author AUT-001, so the sample data goes in first.
        DemoData.Populate(S);
        SecondBook(S);
        // From here on, PrintLast and the other print commands write PDFs into this folder, which
        // the print order test reads back.
        _folder = _office.PrintIntoFolder();
    }

    /// <summary>
    /// Read through the shell each time: the session the administrator signed in with.
    /// </summary>
    private ErpSession S => _office.Session;

    public void Dispose() => _office.Dispose();

    /// <summary>A second book of the sample author, with its edition and stock item, saved as the item card does.</summary>
    internal static void SecondBook(ErpSession s) => s.Transaction.Run("DemoCards", () =>
    {
        // All three cards are saved inside the one Transaction.Run. The edition ED-002 ties book
        // BK-002 to the stock item Book2 and carries the same ISBN as the item.
        s.MasterData.SaveItem(new StockItem(Book2, "رواية المدينة", StockItemKind.Book, "ED-002", "نسخة",
            SalePrice: 90m, Isbn: "978-977-000-002-1"));
        s.MasterData.SaveBook(new Book("BK-002", "رواية المدينة", "AUT-001", "العربية", "رواية"));
        s.MasterData.SaveEdition(new Edition("ED-002", "BK-002", "الطبعة الأولى", "978-977-000-002-1", 500, Book2));
    });

    /// <summary>
    /// Invariant culture keeps a dot as the decimal point whatever culture the test runs under. For
    /// example, 1500m gives "1500" and 30.5m gives "30.5".
    /// </summary>
    private static string Text(decimal v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The last document of that type code in the order Documents.All gives them. It throws when
    /// there is none.
    /// </summary>
    private Document Last(string type) => S.Kernel.Documents.All.Last(d => d.Type.Code == type);

    /// <summary>
    /// Defaults to WH-MAIN, the warehouse every receipt in these tests posts into.
    /// </summary>
    private decimal OnHand(string item, string at = "WH-MAIN") => S.Kernel.Inventory.QuantityAt(item, at);

    /// <summary>Orders a printing through the print order page and hands back its document.</summary>
    private Document Order(string item, decimal quantity, decimal unitCost)
    {
        var page = _office.Open<PrintOrderViewModel>("PrintOrder");
        (page.PrinterCode, page.EditionCode, page.QuantityText, page.UnitCostText) = ("SUP-PRESS", item, Text(quantity), Text(unitCost));
        page.Save.Execute(null);
        Assert.Null(page.Error);
        // The document is fetched from the kernel, so callers get its Id for references and its
        // Number for listings.
        return S.Kernel.Documents.Get(page.LastDocumentId!);
    }

    [Fact]
    public void A_pre_publication_service_invoice_is_charged_to_each_book_and_an_empty_category_is_refused()
    {
        // Only an amount is set, so the save stops at the missing category.
        var page = _office.Open<ServiceInvoiceViewModel>("ServiceInvoice");
        page.AmountText = "500";
        page.Save.Execute(null);
        Assert.Equal(Texts.Get("Pub.CategoryRequired"), page.Error);

        // Two charges: 1,500 on the sample book and 700 on the second.
        foreach (var (item, amount) in new[] { (DemoData.BookItem, 1_500m), (Book2, 700m) })
        {
            (page.SupplierCode, page.EditionCode, page.Category, page.AmountText) = ("SUP-DESIGN", item, "تصميم غلاف", Text(amount));
            page.Save.Execute(null);
            Assert.Null(page.Error);
            Assert.NotNull(page.Info);
            Assert.Equal("SUP-DESIGN", S.Kernel.Documents.All.Last().PartnerId);
        }

        // The 21,500 for ED-001 includes the 1,500 just charged, so the sample data's own
        // pre-publication services already came to 20,000. ED-002 had none before, so it shows
        // just the 700.
        Assert.Equal(21_500m, S.EditionCosts.Report("ED-001", DemoData.BookItem).PrePublicationTotal);
        Assert.Equal(700m, S.EditionCosts.Report("ED-002", Book2).PrePublicationTotal);
    }

    [Fact]
    public void A_print_order_is_listed_as_open_and_prints_and_a_blank_quantity_is_refused()
    {
        // A cost with no quantity is refused on the quantity.
        var page = _office.Open<PrintOrderViewModel>("PrintOrder");
        page.UnitCostText = "40";
        page.Save.Execute(null);
        Assert.Equal(Texts.Get("Pub.QuantityInvalid"), page.Error);

        var first = Order(DemoData.BookItem, 500m, 55m);
        var second = Order(Book2, 300m, 40m);

        var open = _office.Open<OpenPrintOrdersViewModel>("OpenPrintOrders");
        // Both new orders are open, listed in the order they were made.
        Assert.Equal([first.Number, second.Number], open.Rows.Select(r => r[0]).ToArray());

        // One posted receipt that names both orders, 100 copies of each book: each order counts only its own book's copies.
        S.Transaction.Run("TwoOrderReceipt", () =>
        {
            var receipt = S.Kernel.Documents.Create("GRN", S.Today, S.Kernel.CompanyId, S.Kernel.BranchId, S.Currency, "SUP-PRESS");
            receipt.ReferenceTo(first.Id);
            receipt.ReferenceTo(second.Id);
            receipt.AddLine(new DocumentLine(DemoData.BookItem, 100m, 55m));
            receipt.AddLine(new DocumentLine(Book2, 100m, 40m));
            S.Kernel.Documents.Approve(receipt);
            S.Kernel.Documents.AssignNumber(receipt);
            S.Kernel.Documents.Post(receipt);
        });
        // Each order is reduced only by its own book's 100 copies: 500 − 100 = 400 and 300 − 100 =
        // 200.
        var orders = S.PrintOrders.Orders();
        Assert.Equal(400m, orders.Single(o => o.DocumentId == first.Id).Remaining);
        Assert.Equal(200m, orders.Single(o => o.DocumentId == second.Id).Remaining);

        page = _office.Open<PrintOrderViewModel>("PrintOrder");
        // Three rows: one more than the two orders this test made.
        Assert.Equal(3, page.Rows.Count);
        (page.EditionCode, page.QuantityText, page.UnitCostText) = (Book2, "200", "41");
        page.Save.Execute(null);
        Assert.Null(page.Error);
        Assert.NotNull(page.LastDocumentId);
        page.PrintLast.Execute(null);
        Assert.Null(page.Error);
        // Pages strips spaces and direction marks, so the printer's name is compared in the same
        // Plain form.
        var text = string.Concat(PrintingTests.Pages(page.LastPrinted!));
        Assert.Contains(S.Kernel.Documents.Get(page.LastDocumentId!).Number!, text);
        Assert.Contains(PrintingTests.Plain(S.Kernel.Parties.Get("SUP-PRESS").Name), text);
    }

    [Fact]
    public void A_printed_edition_is_received_against_its_order_directly_and_from_a_receipt_count()
    {
        // An order for 300 copies of the second book, of which none are on hand yet.
        var order = Order(Book2, 300m, 40m);

        var page = _office.Open<ReceiveEditionViewModel>("ReceiveEdition");
        Assert.Equal(["SUP-PRESS"], page.Printers.Select(p => p.Value));
        page.OrderId = order.Id;
        // Choosing the order fills in its full outstanding quantity.
        Assert.Equal("300", page.QuantityText);
        page.QuantityText = "0";
        page.Save.Execute(null);
        Assert.Equal(Texts.Get("Pub.QuantityInvalid"), page.Error);
        (page.QuantityText, page.PrintCostText) = ("200", "8000");
        page.Save.Execute(null);
        Assert.Null(page.Error);
        // 200 received against the order, and Book2 had no stock before.
        Assert.Equal(200m, OnHand(Book2));

        // The remaining hundred are counted at the warehouse, 95 sound and 5 damaged, and posted from the count.
        var count = S.Warehouse.CountReceipt(order.Id, "WH-MAIN", S.Today, [new CountedLine(Book2, 95m, 5m)]);
        var counts = _office.Open<ReceiptCountsViewModel>("ReceiptCounts");
        counts.Selected = Assert.Single(counts.Rows, r => r.CountId == count.Id);
        counts.PostSelected.Execute(null);
        // Posting a count opens the receive page filled from that count as the active document.
        var counted = Assert.IsType<ReceiveEditionViewModel>(_office.Workspace.ActiveDocument?.Content);
        Assert.True(counted.HasCount);
        // Only the 95 sound copies are proposed. The 5 damaged ones are left out.
        Assert.Equal("95", counted.QuantityText);
        counted.Save.Execute(null);
        Assert.Null(counted.Error);
        // 200 from the direct receipt plus the 95 counted gives 295.
        Assert.Equal(295m, OnHand(Book2));
        Assert.Empty(S.Warehouse.CountsAwaitingPosting(null));
    }

    [Fact]
    public void A_printer_invoice_settles_each_waiting_receipt_once()
    {
        // Two receipts of 100 copies costing 4,000 each, with no printer invoice yet, so both wait
        // to be settled.
        foreach (var item in new[] { DemoData.BookItem, Book2 })
            S.Do(S.Operations.ReceivePrintedBooks, S.Today, S.Kernel.CompanyId, S.Kernel.BranchId, "SUP-PRESS", item, "WH-MAIN",
                100m, 4_000m, 0m, (string?)null);

        var page = _office.Open<PrinterInvoiceViewModel>("PrinterInvoice");
        Assert.Equal(2, page.Receipts.Count);
        page.AmountText = "";
        page.Save.Execute(null);
        Assert.Equal(Texts.Get("Voucher.AmountInvalid"), page.Error);

        var before = S.Kernel.Documents.All.Count(d => d.Type.Code == "PINV");
        // Each pass settles the last waiting receipt. Its 4,000 is proposed as the amount, and the
        // waiting list shrinks by one: from 2 to 1, then to 0.
        for (var left = 1; left >= 0; left--)
        {
            page.ReceiptId = page.Receipts[^1].Value;
            Assert.Equal("4000", page.AmountText);
            page.Save.Execute(null);
            Assert.Null(page.Error);
            Assert.Equal(left, page.Receipts.Count);
            Assert.Equal(("SUP-PRESS", 4_000m), (Last("PINV").PartnerId, Last("PINV").Net));
        }
        // Exactly one new printer invoice per receipt.
        Assert.Equal(before + 2, S.Kernel.Documents.All.Count(d => d.Type.Code == "PINV"));
    }

    [Fact]
    public void The_edition_cost_title_profit_and_edition_register_show_the_sample_books_figures()
    {
        var cost = _office.Open<EditionCostViewModel>("EditionCost");
        cost.EditionCode = "ED-001";
        Assert.Null(cost.Error);
        Assert.Equal(3, cost.Rows.Count);               // two services and the receipt
        // The unit cost is shown with at least two decimals, even when the currency has fewer.
        Assert.Contains(Display.Money(80m, Math.Max(S.Currency.Decimals, 2)), cost.UnitCostText);
        cost.EditionCode = "ED-002";
        // Nothing has been received for ED-002 in this test, so the page shows no rows and says
        // there are no receipts.
        Assert.Empty(cost.Rows);
        Assert.Equal(Texts.Get("Pub.EditionCost.NoReceipts"), cost.UnitCostText);

        var profit = _office.Open<TitleProfitViewModel>("TitleProfit");
        var row = Assert.Single(profit.Rows, r => r.Code.Contains("BK-001"));
        Assert.Equal((220m).AsQuantity(), row.Sold);                       // 100 sold cash, 120 declared by the distributor
        // 33,000 over the 220 copies averages 150 a copy.
        Assert.Equal(Display.Money(33_000m, S.Currency.Decimals), row.Revenue);

        var register = _office.Open<EditionRegisterViewModel>("EditionRegister");
        var ed1 = Assert.Single(register.Rows, r => r[0] == "ED-001");
        Assert.Equal(Display.AsQuantity(1_000m), ed1[5]);
        Assert.Contains(register.Rows, r => r[0] == "ED-002");
    }

    [Fact]
    public void A_lump_sum_contract_is_saved_and_accrued_once_and_a_blank_sum_is_refused()
    {
        var page = _office.Open<ContractCardViewModel>("Contract");
        page.New.Execute(null);
        (page.AuthorCode, page.BookCode, page.IsLumpSum) = ("AUT-001", "BK-002", true);
        page.Save.Execute(null);
        Assert.Equal(Texts.Get("Card.Contract.LumpSumInvalid"), page.Error);

        page.LumpSumText = "5000";
        page.Save.Execute(null);
        Assert.Null(page.Error);
        // Accrual is offered once after the save. After accruing, CanAccrue turns false and the
        // author's royalty balance figure moves by exactly the 5,000.
        Assert.True(page.CanAccrue);
        var royalty = S.Kernel.Mapping.Resolve("Liability.Royalty");
        var owed = S.Queries.PartyBalances(S.Currency.Code, royalty).GetValueOrDefault("AUT-001");
        page.AccrueLumpSum.Execute(null);
        Assert.Null(page.Error);
        Assert.False(page.CanAccrue);
        Assert.Equal(owed - 5_000m, S.Queries.PartyBalances(S.Currency.Code, royalty).GetValueOrDefault("AUT-001"));

        // AuthorCode is not set again here: the new contract keeps the author from the previous
        // card.
        page.New.Execute(null);
        (page.BookCode, page.RateText) = ("BK-001", "12");
        page.Save.Execute(null);
        Assert.Null(page.Error);
        // The catalog then holds exactly these two contracts, in save order. A rate of 12 is
        // stored as 0.12, and each kind leaves the other kind's figure at zero.
        Assert.Equal([(AuthorContractKind.LumpSum, 5_000m, 0m), (AuthorContractKind.Percentage, 0m, 0.12m)],
            S.Kernel.Catalog.Contracts.Select(c => (c.Kind, c.LumpSum, c.RoyaltyRate)).ToArray());
    }

    [Fact]
    public void A_royalty_is_accrued_on_the_authors_sales_and_a_zero_rate_is_refused()
    {
        var page = _office.Open<RoyaltyAccrualViewModel>("RoyaltyAccrual");
        // The page opens on the sample author. Recalculate fills in the sales basis the royalty is
        // taken from.
        Assert.Equal("AUT-001", page.AuthorCode);
        page.Recalculate.Execute(null);
        var basis = decimal.Parse(page.BaseText, CultureInfo.InvariantCulture);
        Assert.True(basis > 0m);

        page.RateText = "0";
        page.Save.Execute(null);
        Assert.Equal(Texts.Get("Pub.RateInvalid"), page.Error);

        page.RateText = "10";
        page.Save.Execute(null);
        Assert.Null(page.Error);
        var accrual = Last("ROY");
        // The accrual is the basis times 10%, rounded by the currency's rules.
        Assert.Equal(("AUT-001", S.Currency.Round(basis * 0.10m)), (accrual.PartnerId, accrual.Total));
    }

    [Fact]
    public void Author_advances_are_paid_from_the_treasury_and_a_zero_amount_is_refused()
    {
        var page = _office.Open<AuthorAdvanceViewModel>("Advance");
        var shown = page.Rows.Count;
        page.AmountText = "0";
        page.Save.Execute(null);
        Assert.Equal(Texts.Get("Voucher.AmountInvalid"), page.Error);

        var royalty = S.Kernel.Mapping.Resolve("Liability.Royalty");
        var owed = S.Queries.PartyBalances(S.Currency.Code, royalty).GetValueOrDefault("AUT-001");
        // Two advances of 250 and 100 add two rows and move the author's balance figure by 350 in
        // all.
        foreach (var amount in new[] { 250m, 100m })
        {
            page.AmountText = Text(amount);
            page.Save.Execute(null);
            Assert.Null(page.Error);
        }
        Assert.Equal(shown + 2, page.Rows.Count);
        Assert.Equal(owed + 350m, S.Queries.PartyBalances(S.Currency.Code, royalty).GetValueOrDefault("AUT-001"));
    }

    [Fact]
    public void The_author_statement_dues_advances_and_contract_register_show_the_authors_account()
    {
        // A 10% percentage contract for BK-001, so the contract register has something to list.
        S.Do(S.MasterData.SaveContract, new AuthorContract("", "AUT-001", "BK-001", 0.10m, 0m, S.Today, "", true,
            AuthorContractKind.Percentage));

        var statement = _office.Open<PartyStatementViewModel>("RoyaltyStatement");
        statement.Selected = Assert.Single(statement.Parties, p => p.Code == "AUT-001");
        statement.Refresh.Execute(null);
        Assert.Null(statement.Error);
        Assert.Equal(2, statement.Rows.Count);          // the quarter's royalty and the payment against it

        var dues = _office.Open<AuthorDuesViewModel>("AuthorDues");
        var due = Assert.Single(dues.Rows, r => r[0] == "AUT-001");
        // Columns 2 to 4 of the author's row: 1,300, 1,000 and 300, the last being 1,300 − 1,000.
        Assert.Equal([Display.Money(1_300m, S.Currency.Decimals), Display.Money(1_000m, S.Currency.Decimals),
            Display.Money(300m, S.Currency.Decimals)], due[2..5]);

        var advances = _office.Open<AuthorAdvancesViewModel>("AuthorAdvances");
        Assert.Null(advances.Error);
        Assert.Equal(Display.Money(1_000m, S.Currency.Decimals), Assert.Single(advances.Rows)[4]);

        var contracts = _office.Open<ContractRegisterViewModel>("ContractDates");
        // The one contract saved above is the only row.
        Assert.Single(contracts.Rows);
    }
}
