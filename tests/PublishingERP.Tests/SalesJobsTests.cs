/*
 * Drives the sales, purchase and expense pages as a user would, then checks what each save did to
 * the ledger, stock, party balances, registers and reports. Stocked builds a demo company with a
 * second item bought into the main warehouse and a printer that writes PDFs into a temporary
 * folder. Printed reads that PDF back as text, and Line fills or adds a sales-form line. Most
 * tests first save bad input and check the error text, then correct it and save again. The
 * asserted figures follow from the prices and quantities typed.
 */
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Presentation;
using PublishingERP.Printing;

namespace PublishingERP.Tests;

/// <summary>The sales and purchase documents, from their forms to their registers and reports.</summary>
public sealed class SalesJobsTests
{
    private const string Book = DemoData.BookItem, Main = "WH-MAIN";

    /// <summary>
    /// The demo book year, and a second item made on its card and bought into the main warehouse; the
    /// program's printer writes into a folder of the office's own.
    /// </summary>
    private static (Office Office, string Item) Stocked()
    {
        var office = new Office();
        // Shell and session share one print service, so PrintLast on any page writes under the
        // temporary folder named after this office's database.
        office.Shell.Print = office.Session.Print = new PrintService(new QuestPdfPrinter(),
            new FolderPrintOutput(Path.Combine(Path.GetTempPath(), office.Db.Name)));
        DemoData.Populate(office.Session);
        var card = office.Open<ItemCardViewModel>("ItemCard");
        (card.IsOther, card.Name, card.PriceText, card.Isbn) = (true, "دفتر ملاحظات", "40", "6221234567891");
        card.Save.Execute(null);
        Assert.Null(card.Error);
        var s = office.Session;
        SessionCommands.Do(s, s.Purchases.Buy, new PurchaseInvoice(s.Today, PurchasePayment.Credit, "SUP-PRESS", Main,
            [new PurchaseLine(card.Code, 60, 15)]));
        return (office, card.Code);
    }

    /// <summary>The text of the PDF the page printed last, its folder removed after reading.</summary>
    private static string Printed(PageViewModel page)
    {
        Assert.Null(page.Error);
        // pdftotext writes the text to standard output when its output name is "-", and it must be
        // on the path. The output is read to the end before waiting, so the child cannot stall on
        // a full pipe.
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdftotext", [page.LastPrinted!, "-"])
            { RedirectStandardOutput = true })!;
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Removes the whole print folder recursively, not just the file that was read.
        Directory.Delete(Path.GetDirectoryName(page.LastPrinted)!, true);
        return text;
    }

    private static void Line(SalesInvoiceViewModel form, int n, string item, string quantity, string discount = "")
    {
        // Reuses line n when the form already has it and adds a new line otherwise, so lines must
        // be filled in order from 0.
        var line = n < form.Lines.Count ? form.Lines[n] : form.Add();
        (line.Item, line.QuantityText, line.DiscountText) = (form.Items.First(i => i.Value == item), quantity, discount);
    }

    [Fact]
    public void A_cash_and_a_credit_sales_invoice_post_their_entries_take_the_stock_and_show_in_the_register()
    {
        var (office, item) = Stocked();
        using var _ = office;
        var s = office.Session;
        // Stock before the sales. The cash sale takes 5 books and 3 of the item, and the credit
        // sale takes 2 and 4, so each quantity falls by 7.
        var (book, other) = (s.Kernel.Inventory.QuantityAt(Book, Main), s.Kernel.Inventory.QuantityAt(item, Main));

        var cash = office.Open<SalesInvoiceViewModel>("SalesInvoice");
        var till = cash.Treasury!.Value!;
        var tillBefore = s.Kernel.Ledger.BalanceOf(till);
        // 10000 copies is more than the warehouse holds, so the save is refused and no document id
        // is set.
        Line(cash, 0, Book, "10000");
        Line(cash, 1, item, "3");
        cash.Save.Execute(null);
        Assert.Contains($"رصيد غير كافٍ للصنف {Book}", cash.Error);
        Assert.Null(cash.LastDocumentId);

        cash.Lines[0].QuantityText = "5";
        // The net matches 5 × 150 for the books plus 3 × 40 for the item.
        Assert.Equal("870.00", cash.NetTotal);
        cash.Save.Execute(null);
        Assert.Null(cash.Error);
        var paid = s.Kernel.Documents.Get(cash.LastDocumentId!);
        Assert.Equal(DocumentStatus.Posted, paid.Status);
        // The cash sale is paid into the form's treasury account, whose ledger balance rises by
        // exactly the invoice total.
        Assert.Equal(paid.Total, s.Kernel.Ledger.BalanceOf(till) - tillBefore);
        cash.PrintLast.Execute(null);
        Assert.Contains(paid.Number!, Printed(cash));

        var credit = office.Open<SalesInvoiceViewModel>("SalesInvoice");
        credit.IsCredit = true;
        // A credit sale with no customer chosen is refused.
        credit.Save.Execute(null);
        Assert.Equal("البيع الآجل على عميل؛ اختر العميل.", credit.Error);
        credit.Customer = credit.Customers.First(c => c.Value == "CUS-001");
        Line(credit, 0, Book, "2", "30");
        Line(credit, 1, item, "4");
        credit.DueText = Display.Date(s.Today.AddDays(30));
        credit.Save.Execute(null);
        Assert.Null(credit.Error);
        var owed = s.Kernel.Documents.Get(credit.LastDocumentId!);
        // 430 is 2 × 150 less the 30 discount, plus 4 × 40.
        Assert.Equal(430m, owed.Net);

        Assert.Equal(book - 7, s.Kernel.Inventory.QuantityAt(Book, Main));
        Assert.Equal(other - 7, s.Kernel.Inventory.QuantityAt(item, Main));
        var register = office.Open<InvoiceRegisterViewModel>("InvoiceRegister");
        var rows = register.Rows.Where(r => r.DocumentId == paid.Id || r.DocumentId == owed.Id).ToList();
        // Ordering on the boolean puts false before true, so the cash row comes first and the
        // credit row second.
        Assert.Equal([Texts.Get("Sale.Payment.Cash"), Texts.Get("Sale.Payment.Credit")],
            rows.OrderBy(r => r.DocumentId == owed.Id).Select(r => r.Payment));
        Assert.Equal(Display.Money(owed.Total, s.Currency.Decimals), rows.Single(r => r.DocumentId == owed.Id).Total);
    }

    [Fact]
    public void A_purchase_order_is_billed_in_part_listed_in_the_purchases_register_and_partly_returned()
    {
        var (office, item) = Stocked();
        using var _ = office;
        var s = office.Session;
        var (book, other) = (s.Kernel.Inventory.QuantityAt(Book, Main), s.Kernel.Inventory.QuantityAt(item, Main));
        // The supplier statement's closing balance falls as more is owed, so the bill shows as a
        // negative change.
        decimal Owed() => s.Queries.PartyStatement("SUP-PRESS", s.Currency.Code).Closing;

        var order = office.Open<PurchaseOrderViewModel>("PurchaseOrder");
        order.SupplierCode = "SUP-PRESS";
        (order.Lines[0].Item, order.Lines[0].QuantityText, order.Lines[0].CostText) = (order.Items.First(i => i.Value == Book), "200", "80");
        var second = order.Add();
        (second.Item, second.CostText) = (order.Items.First(i => i.Value == item), "12");
        order.Save.Execute(null);
        Assert.Equal("السطر 2: الكمية موجبة.", order.Error);
        second.QuantityText = "50";
        // 200 × 80 + 50 × 12 = 16,600.
        Assert.Equal("16,600.00", order.ExpectedTotal);
        order.Save.Execute(null);
        Assert.Null(order.Error);
        Assert.Equal(Texts.Get("Pub.Order.State.Open"), Assert.Single(order.Rows).State);

        var bill = office.Open<PurchaseInvoiceViewModel>("PurchaseInvoice");
        var owedBefore = Owed();
        bill.OrderId = bill.Orders[1].Value;
        Assert.Equal([Book, item], bill.Lines.Select(l => l.Item.Value));
        // Only 150 of the 200 books are billed while the item's 50 are taken whole. The net is
        // therefore 150 × 80 + 50 × 12 = 12,600, and the order stays open with 50 books remaining.
        bill.Lines[0].QuantityText = "150";
        bill.Reference = "INV-7781";
        bill.Save.Execute(null);
        Assert.Null(bill.Error);
        var invoice = s.Kernel.Documents.Get(bill.LastDocumentId!);
        Assert.Equal(12_600m, invoice.Net);
        bill.PrintLast.Execute(null);
        Assert.Contains(invoice.Number!, Printed(bill));
        Assert.Equal(book + 150, s.Kernel.Inventory.QuantityAt(Book, Main));
        Assert.Equal(other + 50, s.Kernel.Inventory.QuantityAt(item, Main));
        Assert.Equal(-invoice.Total, Owed() - owedBefore);
        var open = Assert.Single(office.Open<PurchaseOrderViewModel>("PurchaseOrder").Rows);
        Assert.Equal(Display.Quantity(50), open.Remaining);

        var back = office.Open<PurchaseReturnViewModel>("PurchaseReturn");
        back.Invoice = back.Invoices.First(i => i.Value == invoice.Id);
        // Only 50 of the item were bought on this invoice, so returning 60 is refused.
        back.Lines.Single(l => l.Item.ItemId == item).QuantityText = "60";
        back.Save.Execute(null);
        Assert.Equal($"المرتجع من {item} (60) أكثر مما بقي من المشترى (50).", back.Error);
        back.Lines.Single(l => l.Item.ItemId == item).QuantityText = "20";
        back.Lines.Single(l => l.Item.ItemId == Book).QuantityText = "10";
        back.Reason = "نسخ معيبة";
        back.Save.Execute(null);
        Assert.Null(back.Error);
        var returned = s.Kernel.Documents.Get(back.LastDocumentId!);
        // 10 × 80 + 20 × 12 = 1,040. The item's stock ends at 50 − 20 = 30 above its start, and
        // what is owed shrinks by the return's total.
        Assert.Equal(1_040m, returned.Net);
        Assert.Equal(other + 30, s.Kernel.Inventory.QuantityAt(item, Main));
        Assert.Equal(-invoice.Total + returned.Total, Owed() - owedBefore);

        var register = office.Open<PurchaseRegisterViewModel>("PurchaseRegister");
        Assert.Equal(Texts.Get("Purchase.Kind.Invoice"), register.Rows.Single(r => r.DocumentId == invoice.Id).Kind);
        Assert.Equal(Texts.Get("Purchase.Kind.Return"), register.Rows.Single(r => r.DocumentId == returned.Id).Kind);
    }

    [Fact]
    public void A_receipt_count_on_a_purchase_order_is_posted_as_its_purchase_invoice_once_only()
    {
        var (office, item) = Stocked();
        using var _ = office;
        var s = office.Session;
        var (book, other) = (s.Kernel.Inventory.QuantityAt(Book, Main), s.Kernel.Inventory.QuantityAt(item, Main));
        var order = SessionCommands.Do(s, s.PurchaseOrders.OrderPurchase, new PurchaseOrder(s.Today, "SUP-PRESS",
            [new PurchaseOrderLine(Book, 40, 80), new PurchaseOrderLine(item, 20, 12)]));
        var count = new WhReceiveCountViewModel(s, Main, order.Id);
        (count.Lines[0].SoundText, count.Lines[0].DamagedText, count.Lines[1].SoundText) = ("30", "2", "20");
        count.Confirm.Execute(null);
        Assert.Null(count.Error);

        var counts = office.Open<ReceiptCountsViewModel>("ReceiptCounts");
        counts.Selected = Assert.Single(counts.Rows);
        counts.PostSelected.Execute(null);
        var bill = Assert.IsType<PurchaseInvoiceViewModel>(office.Workspace.ActiveDocument.Content);
        Assert.Equal(count.LastCountId, bill.CountId);
        // Only sound quantities carry into the bill, so the two damaged books are left out. The
        // net is 30 × 80 + 20 × 12 = 2,640.
        Assert.Equal(["30", "20"], bill.Lines.Select(l => l.QuantityText));
        bill.Save.Execute(null);
        Assert.Null(bill.Error);
        Assert.Equal(2_640m, s.Kernel.Documents.Get(bill.LastDocumentId!).Net);
        Assert.Equal((book + 30, other + 20), (s.Kernel.Inventory.QuantityAt(Book, Main), s.Kernel.Inventory.QuantityAt(item, Main)));
        // Once billed, the count leaves the list of counts waiting to be posted.
        Assert.Empty(office.Open<ReceiptCountsViewModel>("ReceiptCounts").Rows);

        var again = office.Open<PurchaseInvoiceViewModel>("PurchaseInvoice");
        // Reusing the same count is refused, with a message naming the count and the invoice it
        // became.
        again.UseCount(count.LastCountId!);
        var counted = s.Kernel.Documents.Get(count.LastCountId!);
        Assert.Equal(Texts.Format("Rcv.CountPosted", Display.Isolate(counted.Number), Display.Isolate(s.Kernel.Documents.Get(bill.LastDocumentId!).Number)), again.Error);
    }

    [Fact]
    public void A_credit_sale_comes_back_partly_then_in_full_and_then_leaves_the_returns_list()
    {
        var (office, item) = Stocked();
        using var _ = office;
        var s = office.Session;
        var sale = SessionCommands.Do(s, s.Sales.Sell, new SalesInvoice(s.Today, SalePayment.Credit, "CUS-001", Main,
            [new SalesLine(Book, 10, 150), new SalesLine(item, 8, 40)])).invoice;
        var (book, other) = (s.Kernel.Inventory.QuantityAt(Book, Main), s.Kernel.Inventory.QuantityAt(item, Main));
        // The customer's closing balance falls as returns reduce what is owed.
        decimal Owes() => s.Queries.PartyStatement("CUS-001", s.Currency.Code).Closing;
        var owes = Owes();

        var form = office.Open<SalesReturnViewModel>("SalesReturn");
        form.Invoice = form.Invoices.First(i => i.Value == sale.Id);
        SalesReturnLineView Of(string id) => form.Lines.Single(l => l.Item.ItemId == id);
        Of(Book).QuantityText = "12";
        form.Save.Execute(null);
        // 12 is more than the 10 sold, so the return is refused.
        Assert.Equal($"المرتجع من {Book} (12) أكثر مما بقي من المباع (10).", form.Error);
        (Of(Book).QuantityText, Of(item).QuantityText, form.Reason) = ("4", "2", "تلف في الشحن");
        form.Save.Execute(null);
        Assert.Null(form.Error);
        var first = s.Kernel.Documents.Get(form.LastDocumentId!);
        // 4 × 150 + 2 × 40 = 680.
        Assert.Equal(680m, first.Net);
        Assert.Equal(owes - first.Total, Owes());
        form.PrintLast.Execute(null);
        Assert.Contains(first.Number!, Printed(form));

        // Reselecting the invoice reloads its lines with what is left after the first return: 6 of
        // each.
        form.Invoice = form.Invoices.First(i => i.Value == sale.Id);
        Assert.Equal(["6", "6"], form.Lines.Select(l => l.Remaining));
        (Of(Book).QuantityText, Of(item).QuantityText) = ("6", "6");
        form.Save.Execute(null);
        Assert.Null(form.Error);
        Assert.Equal(sale.Total, first.Total + s.Kernel.Documents.Get(form.LastDocumentId!).Total);
        Assert.Equal(owes - sale.Total, Owes());
        Assert.Equal((book + 10, other + 8), (s.Kernel.Inventory.QuantityAt(Book, Main), s.Kernel.Inventory.QuantityAt(item, Main)));
        // With nothing left to return, the sale is no longer offered on the form.
        Assert.DoesNotContain(form.Invoices, i => i.Value == sale.Id);
    }

    [Fact]
    public void A_quotation_of_several_lines_prints_and_converts_into_invoices_until_nothing_is_left()
    {
        var (office, item) = Stocked();
        using var _ = office;
        var s = office.Session;

        var quote = office.Open<QuotationViewModel>("Quotation");
        quote.Customer = quote.Customers.First(c => c.Value == "CUS-001");
        (quote.Lines[0].Item, quote.Lines[0].QuantityText, quote.Lines[0].DiscountText) = (quote.Items.First(i => i.Value == Book), "6", "60");
        var second = quote.Add();
        (second.Item, second.QuantityText) = (quote.Items.First(i => i.Value == item), "x");
        quote.Save.Execute(null);
        Assert.Equal(Texts.Format("JV.LineAmountInvalid", 2), quote.Error);
        second.QuantityText = "10";
        // 6 × 150 − 60 + 10 × 40 = 1,240.
        Assert.Equal("1,240.00", quote.NetTotal);
        quote.Save.Execute(null);
        Assert.Null(quote.Error);
        var number = s.Kernel.Documents.Get(quote.LastDocumentId!).Number!;

        var register = office.Open<QuotationRegisterViewModel>("QuotationRegister");
        register.Selected = register.Rows.Single(r => r.DocumentId == quote.LastDocumentId);
        register.PrintSelected.Execute(null);
        Assert.Contains(number, Printed(register));
        // Convert opens a sales invoice carrying the quantities still open on the quotation.
        // Selling 4 of the 10 items leaves the quotation partly converted.
        register.Convert.Execute(null);
        var sale = Assert.IsType<SalesInvoiceViewModel>(office.Workspace.ActiveDocument.Content);
        Assert.Equal(["6", "10"], sale.Lines.Select(l => l.QuantityText));
        sale.Lines[1].QuantityText = "4";
        sale.Save.Execute(null);
        Assert.Null(sale.Error);
        register = office.Open<QuotationRegisterViewModel>("QuotationRegister");
        register.Selected = Assert.Single(register.Rows);
        Assert.Equal(Texts.Get("Quote.State.Partly"), register.Selected.State);

        // The second conversion carries only the item line, with 6 left. Seven is refused, six
        // closes the quotation, and a third Convert finds nothing left.
        register.Convert.Execute(null);
        sale = Assert.IsType<SalesInvoiceViewModel>(office.Workspace.ActiveDocument.Content);
        Assert.Equal(item, Assert.Single(sale.Lines).Item.Value);
        sale.Lines[0].QuantityText = "7";
        sale.Save.Execute(null);
        Assert.Contains("أكثر مما بقي في عرض السعر (6)", sale.Error);
        sale.Lines[0].QuantityText = "6";
        sale.Save.Execute(null);
        Assert.Null(sale.Error);
        register = office.Open<QuotationRegisterViewModel>("QuotationRegister");
        register.Selected = Assert.Single(register.Rows);
        Assert.Equal(Texts.Get("Quote.State.Converted"), register.Selected.State);
        register.Convert.Execute(null);
        Assert.Equal(Texts.Get("Quote.NothingLeft"), register.Error);
    }

    [Fact]
    public void An_expense_invoice_on_credit_of_two_lines_is_owed_to_its_supplier_and_listed_as_credit()
    {
        using var office = new Office();
        DemoData.Populate(office.Session);
        var s = office.Session;
        decimal Owed() => s.Queries.PartyStatement("SUP-DESIGN", s.Currency.Code).Closing;
        var owed = Owed();

        var form = office.Open<ExpenseInvoiceViewModel>("ExpenseInvoice");
        form.IsCredit = true;
        form.Supplier = form.Suppliers.First(c => c.Value == "SUP-DESIGN");
        (form.Lines[0].Account, form.Lines[0].AmountText) = (form.Accounts[0], "300");
        var second = form.Add();
        (second.Account, second.AmountText, second.Description) = (form.Accounts[^1], "200", "صيانة");
        form.TaxAmountText = "0";
        // 300 + 200 with no tax; the first save is refused because the invoice's own description
        // is still empty.
        Assert.Equal("500.00", form.GrandTotal);
        form.Save.Execute(null);
        Assert.Equal("بيان المصروف مطلوب.", form.Error);
        form.Description = "إعلانات معرض الكتاب";
        form.Save.Execute(null);
        Assert.Null(form.Error);

        // The credit expense lowers the supplier's closing balance by the 500 now owed to it.
        Assert.Equal(owed - 500m, Owed());
        var row = Assert.Single(office.Open<ExpenseRegisterViewModel>("ExpenseRegister").Rows, r => r.Description == "إعلانات معرض الكتاب");
        Assert.Equal(Texts.Get("Purchase.Payment.Credit"), row.Payment);
        Assert.Equal("استوديو الإخراج الفني", row.Party);
    }

    [Fact]
    public void The_sales_and_purchase_reports_show_the_days_documents_and_one_exports_to_a_workbook()
    {
        var (office, item) = Stocked();
        using var _ = office;
        var s = office.Session;
        var sale = SessionCommands.Do(s, s.Sales.Sell, new SalesInvoice(s.Today, SalePayment.Credit, "CUS-001", Main,
            [new SalesLine(Book, 10, 150, 150), new SalesLine(item, 5, 40)])).invoice;
        // Returning 2 of the 5 items leaves 3 sold in the by-title report. Item1 of the result is
        // the return document.
        var back = SessionCommands.Do(s, s.Sales.Return, new SalesReturn(s.Today, sale.Id, [new SalesReturnLine(item, 2)]), s.Kernel.Ledger).Item1;
        SessionCommands.Do(s, s.ExpenseInvoices.Expense, new ExpenseInvoice(s.Today, "كهرباء", [new ExpenseLine(s.ExpenseInvoices.ExpenseAccounts()[0].Code, 250)],
            TreasuryAccount: s.Vouchers.TreasuryAccounts()[0].Code));
        // Limits a report to documents dated today, refreshes it and checks that it raised no
        // error.
        T Report<T>(string command) where T : ReportViewModel
        {
            var report = office.Open<T>(command);
            (report.FromText, report.ToText) = (Display.Date(s.Today), Display.Date(s.Today));
            report.Refresh.Execute(null);
            Assert.Null(report.Error);
            return report;
        }
        string M(decimal v) => Display.Money(v, s.Currency.Decimals);

        var byTitle = office.Open<SalesByItemViewModel>("SalesByTitle");
        (byTitle.FromText, byTitle.ToText) = (Display.Date(s.Today), Display.Date(s.Today));
        byTitle.Refresh.Execute(null);
        // The book shows 10, and the item shows 5 − 2 = 3; the book is listed first.
        Assert.Equal([(Book, "10"), (item, "3")], byTitle.Rows.Select(r => (r.Code, r.Total)));
        Assert.Contains(Report<DailySummaryViewModel>("DailySummary").Rows, r => r[0] == Texts.Get("Rep.Day.SINV") && r[2] == M(sale.Net));
        Assert.Equal(M(sale.Net - back.Net), Assert.Single(Report<SalesByCustomerViewModel>("SalesByCustomer").Rows)[6]);
        Assert.Equal(M(sale.Net - back.Net), Assert.Single(Report<SalesByMonthViewModel>("SalesByMonth").Rows)[6]);
        Assert.Equal([Book, item], Report<TopTitlesViewModel>("TopTitles").Rows.Select(r => r[1]));
        Assert.Equal(back.Number, Assert.Single(Report<SalesReturnsViewModel>("SalesReturns").Rows)[1]);
        Assert.Equal(M(150), Assert.Single(Report<DiscountsGivenViewModel>("DiscountsGiven").Rows)[4]);
        // 900 is the 60 × 15 bought in Stocked.
        Assert.Equal(M(900), Assert.Single(Report<PurchasesBySupplierViewModel>("PurchasesBySupplier").Rows)[2]);
        Assert.Equal(M(250), Assert.Single(Report<ExpensesByCategoryViewModel>("ExpensesByCategory").Rows)[3]);
        var printers = office.Open<PrinterInvoicesViewModel>("PrinterInvoices");
        Assert.Equal(M(60_000), Assert.Single(printers.Rows)[5]);

        var titles = Report<TopTitlesViewModel>("TopTitles");
        var folder = Directory.CreateTempSubdirectory("erp-export-").FullName;
        // Replacing the save-path picker sends the export into the temporary folder without asking
        // the user.
        titles.PickSavePath = name => Path.Combine(folder, name);
        titles.Export.Execute(null);
        Assert.Null(titles.Error);
        using (var book = File.OpenRead(titles.LastExported!))
            Assert.Equal([Book, item], Xlsx.ReadSheet(book, titles.Title).Skip(1).Select(r => r[1]));
        Directory.Delete(folder, true);
    }
}
