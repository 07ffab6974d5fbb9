/*
 * Declares the fixed report library for the home page: ten sections in display order, each with an
 * id, an icon key and an ordered list of report ids. The short helpers R and S keep the table
 * compact.
 */
namespace PublishingERP.Presentation;

/// <summary>A report as the home page lists it.</summary>
public sealed record ReportEntry(string Id, bool Later = false);

/// <summary>
/// Icon is a key name such as "Ledger" rather than an image, and Reports keeps its listed order.
/// </summary>
public sealed record ReportSectionDef(string Id, string Icon, IReadOnlyList<ReportEntry> Reports);

/// <summary>The whole report library, laid out the way a person looks for it.</summary>
public static class ReportCatalog
{
    public const string Page = "reports";

    static ReportEntry R(string id) => new(id);
    static ReportSectionDef S(string id, string icon, params ReportEntry[] reports) => new(id, icon, reports);

    /// <summary>
    /// A section id becomes its command name, so "Sales" gives "RepSales".
    /// </summary>
    public static string SectionCommand(string sectionId) => "Rep" + sectionId;

    /// <summary>
    /// This list is built once when the class is first used. Because R never sets Later, every
    /// entry here keeps Later false.
    /// </summary>
    public static IReadOnlyList<ReportSectionDef> Sections { get; } =
    [
        S("Sales", "SalesInvoice",
            R("InvoiceRegister"), R("SalesByTitle"), R("QuotationRegister"), R("DailySummary"),
            R("SalesByCustomer"), R("SalesByMonth"), R("TopTitles"), R("SalesReturns"), R("DiscountsGiven")),

        S("Purchases", "Purchase",
            R("PurchaseRegister"), R("ExpenseRegister"),
            R("PurchasesBySupplier"), R("ExpensesByCategory"), R("PrinterInvoices")),

        S("Inventory", "Stock",
            R("StockBalances"), R("ItemMovement"), R("StockValuation"), R("SlowBooks"),
            R("LowStock"), R("StockAdjustments"), R("TransferRegister")),

        S("Publishing", "Edition",
            R("EditionCost"), R("TitleProfit"), R("EditionRegister"), R("OpenPrintOrders")),

        S("Authors", "Author",
            R("RoyaltyStatement"), R("AuthorDues"), R("AuthorAdvances"), R("ContractDates")),

        S("Distribution", "Distributor",
            R("DistributorStatement"), R("ConsignmentStock"), R("DistributorSales"), R("IdleDistributors")),

        S("Parties", "Customers",
            R("PartyStatement"), R("Aging"), R("CustomerBalances"), R("SupplierBalances"), R("IdleCustomers"), R("ExpectedCash")),

        S("Treasury", "ReceiptVoucher",
            R("VoucherRegister"), R("BankReconciliation"), R("TreasuryMovement"), R("ReceiptsPayments")),

        S("Accounts", "Ledger",
            R("Journal"), R("GeneralLedger"), R("TrialBalance"), R("AccountBalances"), R("FinalAccounts"),
            R("Budget"), R("CashFlow"), R("PeriodComparison")),

        S("Control", "Permissions",
            R("VatSummary"), R("UserActivity")),
    ];
}
