/*
 * Runs the consignment pages, the party cards and the party statement through the office shell
 * over the sample company, with a second book added and 200 copies of it received into the main
 * warehouse. Each test opens a page, fills it, presses Save or Print and checks the page's error
 * text against the quantities in stock and the documents and entries posted. The sample data
 * leaves 160 copies of the first book with distributor D01, which the checks on stock, sales,
 * returns and idle distributors build on.
 */
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Presentation;
using PublishingERP.Printing;

namespace PublishingERP.Tests;

/// <summary>
/// Consignment with a distributor, the party cards and the party statement, run from their pages over the
/// sample company's activity and a second book received into the main warehouse.
/// </summary>
public sealed class DistributionJobsTests : IDisposable
{
    /// <summary>
    /// Consigned is the location where the distributor holds consigned stock.
    /// </summary>
    private const string Book2 = PublishingJobsTests.Book2, Consigned = DemoData.DistributorLocation;

    private readonly Office _office = new();
    private readonly string _folder;

    public DistributionJobsTests()
    {
        DemoData.Populate(S);
        PublishingJobsTests.SecondBook(S);
        // 200 copies of the second book for 6,000; only this receipt gives WH-MAIN stock of it, so
        // the refusal below quotes 200.
        S.Do(S.Operations.ReceivePrintedBooks, S.Today, S.Kernel.CompanyId, S.Kernel.BranchId, "SUP-PRESS", Book2, "WH-MAIN",
            200m, 6_000m, 0m, (string?)null);
        // Printing goes to a folder, so the print tests can read LastPrinted.
        _folder = _office.PrintIntoFolder();
    }

    private ErpSession S => _office.Session;

    public void Dispose() => _office.Dispose();

    private decimal At(string item, string location) => S.Kernel.Inventory.QuantityAt(item, location);

    /// <summary>Fills a consignment page for one book and quantity and presses Save.</summary>
    private static void Post(EditionMovementViewModel page, string edition, string quantity)
    {
        (page.EditionCode, page.QuantityText) = (edition, quantity);
        page.Save.Execute(null);
    }

    [Fact]
    public void Books_are_delivered_on_consignment_and_a_quantity_above_stock_is_refused()
    {
        // The page opens with the sample distributor, its consignment location and the main
        // warehouse filled in.
        var page = _office.Open<ConsignmentDeliveryViewModel>("ConsignmentDelivery");
        Assert.Equal(("D01", Consigned, "WH-MAIN"), (page.DistributorCode, page.LocationCode, page.WarehouseCode));
        Post(page, "ED-002", "500");
        // 500 exceeds the 200 on hand; the refusal leaves the warehouse stock untouched.
        Assert.StartsWith("رصيد غير كافٍ للتحويل: المتاح 200 في WH-MAIN", page.Error);
        Assert.Equal(200m, At(Book2, "WH-MAIN"));

        Post(page, "ED-001", "50");
        Assert.Null(page.Error);
        Post(page, "ED-002", "80");
        Assert.Null(page.Error);
        // 160 already held plus 50 gives 210 of the first book; of the second, 80 go out and 200 -
        // 80 = 120 stay.
        Assert.Equal((210m, 80m, 120m), (At(DemoData.BookItem, Consigned), At(Book2, Consigned), At(Book2, "WH-MAIN")));
        Assert.Equal("D01", S.Kernel.Documents.All.Last().PartnerId);
    }

    [Fact]
    public void A_consignment_sale_declaration_bills_the_distributor_net_of_commission_and_a_sale_above_what_they_hold_is_refused()
    {
        var page = _office.Open<ConsignmentSaleViewModel>("ConsignmentSale");
        // 1000 exceeds the 160 the distributor holds, so nothing moves.
        Post(page, "ED-001", "1000");
        Assert.StartsWith("رصيد غير كافٍ للصنف ITM-ED-001", page.Error);
        Assert.Equal(160m, At(DemoData.BookItem, Consigned));

        // 40 copies at the table price of 150 make 6,000, leaving 160 - 40 = 120 with the
        // distributor.
        Post(page, "ED-001", "40");
        Assert.Null(page.Error);
        Assert.Equal("150", page.PriceText);
        Assert.Equal(120m, At(DemoData.BookItem, Consigned));
        var sale = S.Kernel.Documents.All.Last();
        Assert.Equal(("CSAL", "D01", 6_000m), (sale.Type.Code, sale.PartnerId, sale.Net));
        // The distributor's commission, a quarter of the 6,000, is booked on the sale's own entry.
        var commission = S.Kernel.Mapping.Resolve("Expense.DistributorCommission");
        Assert.Equal(1_500m, S.Queries.Lines(sale.JournalEntryNumber!.Value).Where(l => l.AccountCode == commission).Sum(l => l.Debit));

        // The second book, delivered earlier, is declared at its own table price.
        S.Do(S.Operations.DeliverOnConsignment, S.Today, S.Kernel.CompanyId, S.Kernel.BranchId, "D01",
            S.Kernel.Catalog.GetEdition("ED-002"), "WH-MAIN", Consigned, 50m);
        Post(page, "ED-002", "20");
        Assert.Null(page.Error);
        // 50 delivered, 20 declared at 90: 30 remain consigned and the sale nets 20 × 90 = 1,800.
        Assert.Equal(("90", 30m, 1_800m), (page.PriceText, At(Book2, Consigned), S.Kernel.Documents.All.Last().Net));
    }

    [Fact]
    public void Consigned_books_come_back_to_the_warehouse_and_more_than_the_distributor_holds_is_refused()
    {
        var page = _office.Open<ConsignmentReturnViewModel>("ConsignmentReturn");
        // One more than the 160 held is refused.
        Post(page, "ED-001", "161");
        Assert.StartsWith("رصيد غير كافٍ للتحويل: المتاح 160 في CON-D01", page.Error);

        var main = At(DemoData.BookItem, "WH-MAIN");
        Post(page, "ED-001", "60");
        Assert.Null(page.Error);
        // Returning 60 moves them from the distributor's 160 to the main warehouse.
        Assert.Equal((100m, main + 60m), (At(DemoData.BookItem, Consigned), At(DemoData.BookItem, "WH-MAIN")));
        Assert.Equal("CRET", S.Kernel.Documents.All.Last().Type.Code);
    }

    [Fact]
    public void The_distributor_statement_consignment_stock_sales_and_idle_distributors_show_the_sample_distributor()
    {
        var statement = _office.Open<PartyStatementViewModel>("DistributorStatement");
        // The distributor statement lists only distributors, and the sample company has exactly
        // one.
        Assert.Equal("D01", Assert.Single(statement.Parties).Code);
        statement.Selected = statement.Parties[0];
        Assert.Null(statement.Error);
        Assert.NotEmpty(statement.Rows);

        var stock = _office.Open<ConsignmentStockViewModel>("ConsignmentStock");
        var held = Assert.Single(stock.Rows);
        Assert.Equal(Display.AsQuantity(160m), held.Quantity);
        // The consignment stock is valued at the book's average cost.
        Assert.Equal(Display.Money(160m * S.Kernel.Inventory.AverageCost(DemoData.BookItem), S.Currency.Decimals), held.Value);

        var sales = _office.Open<DistributorSalesViewModel>("DistributorSales");
        var row = Assert.Single(sales.Rows);
        // Rows are arrays of displayed cells: 0 is the distributor, 3 the quantity sold, 6 the
        // amount.
        Assert.Equal(["D01", Display.AsQuantity(120m)], [row[0], row[3]]);
        Assert.Equal(Display.Money(4_500m, S.Currency.Decimals), row[6]);

        var idle = _office.Open<IdleDistributorsViewModel>("IdleDistributors");
        Assert.Equal(["D01", Display.AsQuantity(160m)], [Assert.Single(idle.Rows)[0], idle.Rows[0][2]]);
    }

    [Theory]
    [InlineData("CustomerCard", PartyRoles.Customer)]
    [InlineData("SupplierCard", PartyRoles.Supplier)]
    [InlineData("AuthorCard", PartyRoles.Author)]
    [InlineData("DistributorCard", PartyRoles.Distributor)]
    [InlineData("PrinterCard", PartyRoles.Printer)]
    public void A_party_card_is_created_and_edited_and_an_empty_name_is_refused(string command, PartyRoles role)
    {
        var page = _office.Open<PartyCardViewModel>(command);
        // Each card command opens the same page focused on its own role, and a party saved there
        // carries that role alone.
        Assert.Equal(role, page.Focus);
        var listed = page.Rows.Count;
        page.New.Execute(null);
        // A blank name is refused and nothing is added to the list.
        page.Name = "  ";
        page.Save.Execute(null);
        Assert.Equal("اسم الطرف مطلوب.", page.Error);
        Assert.Equal(listed, page.Rows.Count);

        (page.Name, page.Phone) = ("دار الشروق", "0225551234");
        page.Save.Execute(null);
        Assert.Null(page.Error);
        // After a first save the card leaves new mode and the party has a code, so the next save
        // edits it.
        Assert.False(page.IsNew);
        var code = page.Code;
        Assert.Equal(listed + 1, page.Rows.Count);

        (page.Phone, page.Email) = ("0225559999", "info@example.com");
        page.Save.Execute(null);
        Assert.Null(page.Error);
        var saved = S.Kernel.Parties.Get(code);
        Assert.Equal(("دار الشروق", "0225559999", "info@example.com", role), (saved.Name, saved.Phone, saved.Email, saved.Roles));
        page.Email = "not-an-email@";
        // A malformed email is refused with the value quoted, and the stored email stays as it
        // was.
        page.Save.Execute(null);
        Assert.Contains("«not-an-email@»", page.Error);
        Assert.Equal("info@example.com", S.Kernel.Parties.Get(code).Email);
    }

    [Fact]
    public void A_party_statement_prints_the_party_and_its_closing_balance_and_asks_for_a_party_first()
    {
        var page = _office.Open<PartyStatementViewModel>("PartyStatement");
        // With no party selected, printing asks for a row first.
        page.Selected = null;
        page.PrintStatement.Execute(null);
        Assert.Equal(Texts.Get("Print.ChooseRow"), page.Error);

        foreach (var code in new[] { "D01", "SUP-PRESS" })
        {
            page.Selected = page.Parties.Single(p => p.Code == code);
            page.PrintStatement.Execute(null);
            Assert.Null(page.Error);
            var text = string.Concat(PrintingTests.Pages(page.LastPrinted!));
            Assert.Contains(PrintingTests.Plain(S.Kernel.Parties.Get(code).Name), text);
            var closing = S.Queries.PartyStatement(code, S.Currency.Code, null, null).Closing;
            // The amount is printed without a sign, so the absolute closing balance is looked for;
            // this covers both a distributor and a supplier.
            Assert.Contains(Display.Money(Math.Abs(closing), S.Currency.Decimals), text);
        }
    }
}
