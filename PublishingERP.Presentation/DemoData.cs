using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>Sample activity for a freshly created company.</summary>
public static class DemoData
{
    public const string BookItem = "ITM-ED-001";              // edition StockItem
    public const string DistributorLocation = "CON-D01";      // consignment stock location
    public const string BranchWarehouse = "WH-02";            // second warehouse

    /// <summary>
    /// Operates a book through a year — buys the pre-publication services, prints, receives,
    /// sells, delivers to a distributor, settles and pays. Nothing here bypasses the ERP: every
    /// figure is a real posted document, so the reports and the trial balance tell the truth.
    /// </summary>
    public static void Populate(ErpSession s)
    {
        // Refused once anything is posted: running this on top of an existing company would
        // mix sample activity into real accounts.
        if (s.Kernel.Ledger.Entries.Count > 0)
        {
            throw new DomainException("البيانات التجريبية لا تُضاف إلى شركة فيها قيود.");
        }

        // A posted document needs a signed-in user to attribute it to, so the check comes before
        // any card is saved.
        if (s.Audit.CurrentUserId is null)
        {
            throw new DomainException("سجّل الدخول قبل إضافة البيانات التجريبية.");
        }

        // The sample year is the earliest open period year, so every dated document below falls
        // inside the calendar; an empty calendar throws here.
        var year = s.Kernel.Calendar.Periods.Min(p => p.Year);
        var company = s.Kernel.CompanyId;
        var branch = s.Kernel.BranchId;
        const string Main = "WH-MAIN";
        DateOnly Date(int month, int day) => new(year, month, day);

        // Built once and reused, so the stock item, the saved edition and every movement share one
        // identity and ISBN.
        var edition = new Edition("ED-001", "BK-001", "الطبعة الأولى", "978-977-000-001-4", 1_000, BookItem);

        // The master data is committed before the operating documents post, since their
        // lines refer to it.
        s.Transaction.Run("DemoCards", () =>
        {
            s.MasterData.SaveItem(new StockItem(BookItem, "ديوان الشعر", StockItemKind.Book,
                edition.Id, "نسخة", SalePrice: 150m, Isbn: edition.Isbn));

            s.MasterData.SaveItem(new StockItem("RM-PAPER-70", "ورق طباعة 70 جرامًا",
                StockItemKind.RawMaterial, Unit: "رزمة"));

            s.MasterData.SaveParty(new Party("CUS-001", "مكتبة النهضة", PartyRoles.Customer,
                TaxNumber: "200-123-456", Phone: "0223456789"));
            s.MasterData.SaveParty(new Party("D01", "شركة القاهرة للتوزيع", PartyRoles.Customer | PartyRoles.Distributor,
                TaxNumber: "300-555-111"));
            s.MasterData.SaveParty(new Party("SUP-EDIT", "مكتب التحرير والمراجعة", PartyRoles.Supplier));
            s.MasterData.SaveParty(new Party("SUP-DESIGN", "استوديو الإخراج الفني", PartyRoles.Supplier));
            s.MasterData.SaveParty(new Party("SUP-PRESS", "مطبعة الأمل", PartyRoles.Supplier | PartyRoles.Printer,
                TaxNumber: "100-200-300"));
            s.MasterData.SaveParty(new Party("AUT-001", "د. سالم عبد الحميد", PartyRoles.Author,
                Email: "salem@example.com"));

            s.MasterData.SaveBook(new Book("BK-001", "ديوان الشعر", "AUT-001", "العربية", "مجموعة شعرية في جزأين"));
            s.MasterData.SaveEdition(new Edition(edition.Id, "BK-001", edition.Name, edition.Isbn,
                edition.PrintRun, edition.StockItemId));
        });

        // A separate transaction from the cards: the consignment location names D01 as its
        // distributor, so the party must already exist.
        s.Transaction.Run("SaveLocation", () =>
        {
            s.MasterData.SaveLocation(new StockLocation(DistributorLocation, "أمانة لدى موزع القاهرة",
                LocationKind.Consignment, PartnerId: "D01"));
            s.MasterData.SaveLocation(new StockLocation(BranchWarehouse, "مخزن فرع المعرض", LocationKind.Own));
        });

        var operations = s.Operations;
        var cost = new EditionCostSheet(edition.Id, s.Currency);

        // Pre-publication services.
        operations.BuyPrePublicationService(Date(1, 10), company, branch, "SUP-EDIT", "تحرير ومراجعة", 12_000m, cost);
        operations.BuyPrePublicationService(Date(1, 12), company, branch, "SUP-DESIGN", "تصميم وإخراج", 8_000m, cost);

        // Printing: the order freezes the specification; the receipt follows it.
        var order = s.PrintOrders.OrderPrinting(new PrintOrder(Date(1, 20), "SUP-PRESS", edition.Id,
            Quantity: 1000, ExpectedUnitCost: 60,
            Specification: "ورق 70 جرامًا، غلاف مقوّى 300 جرام، تجليد غراء",
            DueDate: Date(2, 5)));
        // The 1,000 copies come in at 60,000 for printing plus 20,000 on top, so 80,000 in all, 80
        // a copy; the later movements draw on that cost.
        var received = operations.ReceivePrintedBooks(Date(2, 1), company, branch, "SUP-PRESS",
            edition, Main, 1000, 60_000m, 20_000m, printOrderId: order.Id);
        // Linked to the receipt by its id, and for the same 60,000 printed on it.
        operations.ReceivePrinterInvoice(Date(2, 3), company, branch, "SUP-PRESS", 60_000m, received.Id);

        // Market sales — the sample invoice: 100 copies at the table price, paid cash.
        operations.SellCash(Date(2, 10), company, branch, "CUS-001", edition, Main, 100, unitPrice: 150m);

        // Consignment: 300 copies delivered to distributor 01.
        operations.DeliverOnConsignment(Date(2, 15), company, branch, "D01", edition, Main,
            DistributorLocation, quantity: 300m);

        // Sell-through report of 120 copies and a return of 20.
        operations.ReportConsignmentSale(Date(3, 5), company, branch, "D01", edition, DistributorLocation,
            quantity: 120m, unitPrice: 150, commissionRate: 0.25m);
        // Of the 300 delivered, 120 were reported sold and 20 came back, so 160 remain at the
        // distributor.
        operations.ReturnFromConsignment(Date(3, 20), company, branch, "D01", edition, DistributorLocation, Main, 20m);

        // A 5-copy write-off, and a move of 40 to the second branch.
        operations.WriteOff(Date(3, 25), company, branch, edition, Main, 5m, "تلف أثناء التخزين");
        // Main now holds 1,000 − 100 − 300 + 20 − 5 = 615 copies, so the transfer of 40 has stock
        // to draw on.
        s.Transfers.Transfer(new StockTransfer(Date(3, 28), Main, BranchWarehouse,
            [new TransferLine(edition.StockItemId, 40m)], "تزويد معرض الكتاب"));

        // Quarter royalty under the contract: 13,000 × 10%, of which 1,000 paid in cash.
        operations.AccrueRoyalty(Date(3, 31), company, branch, "AUT-001",
            13_000m, 0.10m);

        // The account codes must match the chart of accounts the company was created with; each
        // voucher names a debit and a credit account.
        var vouchers = s.Vouchers;
        // 15,000 received against the 18,000 from 120 copies at 150 reported in March.
        vouchers.Receipt(new CashVoucher(Date(4, 10), "1120", "1210",
            "D01", 15_000.00m, "دفعة من حساب مبيعات مارس"));
        vouchers.Payment(new CashVoucher(Date(4, 15), "1120", "2110",
            "SUP-PRESS", 12_000.00m, "دفعة من فاتورة الطبعة الأولى"));
        vouchers.Payment(new CashVoucher(Date(4, 30), "1120", "2130",
            "AUT-001", 1_000.00m, "دفعة من نسبة المؤلف الربع الأول"));

        // The distributor's commission is set off against what the distributor owes.
        vouchers.Journal(new JournalVoucher(Date(4, 30), "مقاصة عمولة الموزع مع ذمته", [
            new VoucherLine("2120", 4_500.00m, 0m, "D01"),
            new VoucherLine("1210", 0m, 4_500.00m, "D01")]));
    }
}
