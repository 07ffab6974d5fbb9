/*
 * Defines the application's ribbon as static tabs, each holding groups of commands that carry an
 * id, an icon key and an optional page key, and decides whether a user may open a page. A page
 * key's text before the first colon selects its access rule, so "voucher:Receipt" and
 * "voucher:Payment" share one rule. TabsOf picks the warehouse face's tab set or the main one. The
 * face-aware Allows applies its own list on the warehouse face and otherwise defers to the
 * face-less Allows, which reads Access. All flattens the main tabs plus MoreReports, and Normalize
 * folds text into one comparable form.
 */
using PublishingERP.Application;

namespace PublishingERP.Presentation;

public static class CommandCatalog
{
    /// <summary>
    /// Used as a key in Access; it equals the literal "home" accepted by the warehouse-face gate.
    /// </summary>
    public const string Home = "home";

    /// <summary>
    /// Every command in this catalog is built here, so each one gets true as its third constructor
    /// argument; a null page is allowed.
    /// </summary>
    private static AppCommand L(string id, string icon, string? page = null) => new(id, icon, true, page);
    /// <summary>
    /// The params array becomes the group's command list in the order given.
    /// </summary>
    private static CommandGroup G(string id, params AppCommand[] c) => new(id, c);

    /// <summary>
    /// Only the exact, case-sensitive string "warehouse" selects WarehouseTabs; any other face,
    /// including "Warehouse", gets the main Tabs.
    /// </summary>
    public static IReadOnlyList<CommandTab> TabsOf(string face) =>
        face == "warehouse" ? WarehouseTabs : Tabs;

    /// <summary>
    /// Face-aware gate. On the Warehouse face only the warehouse pages open,
    /// and those ask for the Warehouses permission.
    /// </summary>
    public static bool Allows(UserAccount? user, string page, string face)
    {
        // On any other face the face-less rules below apply unchanged.
        if (face != "warehouse") return Allows(user, page);
        // A null or inactive user is refused before any page is looked at, even "home".
        if (user is null || !user.IsActive) return false;
        // The key is the text before the first colon: "whbins" stays "whbins" and
        // "voucher:Receipt" becomes "voucher". An empty page gives an empty key, which falls to
        // the default arm.
        var key = page.Split(':')[0];
        // Unlike the face-less gate, an administrator gets no bypass here. Any key missing from
        // these lists is refused for everyone, so an administrator opening "journal" on the
        // warehouse face gets false, while on the main face the same request is allowed.
        return key switch
        {
            "home" or "help" or "signout" or "options" or "updates" or "about" => true,
            "whbalances" or "whissuelog" or "whreceipts" or "whwriteoff" or "whcountlog" or "whtransfers" or "whstocktake"
            or "whintransit" or "whreturnlog" or "whfairmatch" or "itemmoves" or "whcartons" or "whreturns"
            or "whinspect" or "phonepair" or "lowstock" or "transfer" or "whlabels" or "whissues" or "whbins"
            or "whpick" or "whfair" or "whissuenotes" or "whreceiptlog" or "whcyclecount" or "whundelivered"
            or "whreceivecount" or "whreceiptdiffs" or "whreceivetransfer" => user.IsAdmin || user.Can(Permission.Warehouses),
            _ => false,
        };
    }

    /// <summary>The permission a page's destinations need, and whether it asks for an administrator.</summary>
    public static (Permission? Required, bool IsAdmin) Access(string page)
    {
        // Same key extraction as the warehouse gate, so suffixes such as ":Author" or ":Printer"
        // never change the rule.
        var key = page.Split(':')[0];
        // The first matching arm wins, and the default marks any unlisted key as
        // administrator-only. For example, "posdevices" and "possettings" appear in Tabs but have
        // no arm, so only administrators pass them. The warehouse-only keys such as "whbins"
        // likewise need an administrator on the main face. "reports:sales" reduces to "reports"
        // and is open to any active user, and "statement:Author" reduces to "statement" and needs
        // Finance.
        return key switch
        {
            "signout" or "options" or "updates" or "about" or Home => (null, false),
            "reports" => (null, false),
            "devtools" => (null, false),
            // Administrator-only pages
            "company" or "users" or "patterns" or "printsetup" => (null, true),
            "journal" or "trial" or "invoices" or "accounts" or "vouchers" or "ledger" or "statement"
            or "salesbytitle" => (Permission.Finance, false),
            "phonepair" => (Permission.Warehouses, false),
            "party" or "items" or "contract" or "warehouses" or "covers" or "import" or "accountcard" => (Permission.Cover, false),
            "export" => (Permission.Finance, false),
            "opening" or "openingstock" or "jv" => (Permission.Opening, false),
            "voucher" or "advance" => (Permission.Payments, false),
            "quote" or "sale" or "salesreturn" => (Permission.Sales, false),
            "final" or "quotes" or "purchases" => (Permission.Finance, false),
            "expense" or "purchase" or "purchasereturn" or "purchaseorder" => (Permission.Purchases, false),
            "service" or "receive" or "consign" or "royalty" or "writeoff" or "printorder" or "consignsale"
            or "printerinvoice" or "consignreturn" => (Permission.Production, false),
            "aging" or "expenses" or "balances" or "bankmatch" or "itemmoves" or "consignstock" or "editioncost"
            or "titleprofit" or "stockbalances" => (Permission.Finance, false),
            "lowstock" or "slowbooks" or "stockvaluation" or "stockadjustments" or "transferregister"
            or "distributorsales" or "idledistributors" or "editionregister" or "openprintorders" => (Permission.Finance, false),
            "authordues" or "toptitles" or "salesbymonth" or "dailysummary" or "salesreturns" or "discountsgiven"
            or "authoradvances" or "idlecustomers" or "customerbalances" or "supplierbalances" or "contractregister"
            or "salesbycustomer" or "printerinvoices" or "purchasesbysupplier" or "expensesbycategory" => (Permission.Finance, false),
            "cashflow" or "vatsummary" or "expectedcash" or "treasurymovement" or "receiptspayments"
            or "periodcomparison" => (Permission.Finance, false),
            "useractivity" => (null, true),
            "entryrequests" => (null, true),
            "transfer" => (Permission.Warehouses, false),
            "receiptcounts" => (null, false),
            "help" => (null, false),
            "writeoffrequests" => (Permission.Production, false),
            "budget" => (Permission.Budget, false),
            "stocktake" => (Permission.Warehouses, false),
            "backup" => (Permission.Backup, false),
            "periods" => (Permission.Periods, false),
            "posshifts" => (Permission.Finance, false),
            _ => (null, true),
        };
    }

    /// <summary>
    /// Main-face gate, also used by the face-aware overload for every face except "warehouse".
    /// </summary>
    public static bool Allows(UserAccount? user, string page)
    {
        // A null or inactive user is denied every page, administrators included.
        if (user is null || !user.IsActive) return false;
        var (required, isAdmin) = Access(page);
        // An administrator passes every page, including unknown keys that Access flags as
        // administrator-only.
        if (user.IsAdmin) return true;
        // A non-administrator can never open a page flagged for administrators, whatever
        // permissions they hold.
        if (isAdmin) return false;
        // A page with no required permission is open to any active user. Otherwise one permission
        // decides: "voucher:Payment" asks user.Can(Permission.Payments).
        return required is null || user.Can(required.Value);
    }

    /// <summary>
    /// Yields (command, tab, group) triples in declaration order: the main tabs first, then
    /// MoreReports. WarehouseTabs is never included. The query is deferred, so each read walks the
    /// arrays again. Commands sharing a page, such as PeriodClose and YearClose on "periods",
    /// appear as separate entries.
    /// </summary>
    public static IEnumerable<(AppCommand Command, CommandTab Tab, CommandGroup Group)> All =>
        Tabs.Append(MoreReports).SelectMany(t => t.Groups.SelectMany(g => g.Commands.Select(c => (c, t, g))));

    /// <summary>
    /// Produces a folded form of text: trimmed, with Arabic letter variants merged, Arabic
    /// diacritics and tatweel dropped, and everything else lowercased invariantly.
    /// </summary>
    public static string Normalize(string text)
    {
        // The capacity uses the untrimmed length; it is only an initial size, and the result is
        // never longer than it.
        var sb = new System.Text.StringBuilder(text.Length);
        // Only outer whitespace is removed, so "  Sales Report " becomes "sales report" with its
        // inner space kept.
        foreach (var ch in text.Trim())
        {
            switch (ch)
            {
                // Hamza-above alef, hamza-below alef, madda alef and wasla alef all become plain
                // alef U+0627, so spellings that differ only in the alef form compare equal.
                case '\u0623': case '\u0625': case '\u0622': case '\u0671': sb.Append('\u0627'); break;
                // Teh marbuta folds to heh, so a word ending in either letter normalizes the same.
                case '\u0629': sb.Append('\u0647'); break;
                // Alef maksura folds to yeh, the usual pairing for final-letter spelling variants.
                case '\u0649': sb.Append('\u064A'); break;
                // Tatweel (U+0640), the harakat range U+064B–U+065F and superscript alef U+0670
                // are skipped entirely, so vowelled and unvowelled spellings match.
                case '\u0640': case >= '\u064B' and <= '\u065F' or '\u0670': break;
                // Every other character, Latin or Arabic, is passed through ToLowerInvariant, so
                // "ABC" and "abc" fold alike regardless of the current culture.
                default: sb.Append(char.ToLowerInvariant(ch)); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Declaration order here is the order TabsOf returns and All enumerates. Several commands
    /// share a page: Backup and Restore both open "backup", Users and Permissions both open
    /// "users", and InvoicePatterns and DocumentPatterns both open "patterns". The Reports tab's
    /// Sections group is built from ReportCatalog.Sections when this class initializes. Each of
    /// those commands opens "reports:" plus the section id, which Access treats as "reports" and
    /// opens to any active user.
    /// </summary>
    public static IReadOnlyList<CommandTab> Tabs { get; } = new[]
    {
        new CommandTab("File", new[]
        {
            G("Company", L("CompanyInfo", "Company", "company"), L("PrintSetup", "Print", "printsetup")),
            G("Backup", L("Backup", "Backup", "backup"), L("Restore", "Restore", "backup")),
            G("Data", L("Import", "Import", "import"), L("Export", "Export", "export")),
            G("Program", L("Updates", "Update", "updates"), L("Help", "Statements", "help"), L("About", "Tips", "about")),
            G("Session", L("SignOut", "SignOut", "signout")),
        }),
        new CommandTab("Invoices", new[]
        {
            G("Organize", L("InvoicePatterns", "Patterns", "patterns")),
            G("Operations", L("Quotation", "Contract", "quote"), L("SalesInvoice", "SalesInvoice", "sale"),
                L("PurchaseOrder", "Purchase", "purchaseorder"), L("PurchaseInvoice", "Purchase", "purchase"),
                L("SalesReturn", "Return", "salesreturn"), L("PurchaseReturn", "Return", "purchasereturn"),
                L("PrinterInvoice", "Print", "printerinvoice"), L("ServiceInvoice", "Service", "service"),
                L("ExpenseInvoice", "Service", "expense")),
            G("Reports", L("QuotationRegister", "Statements", "quotes"), L("InvoiceRegister", "Statements", "invoices"),
                L("PurchaseRegister", "Statements", "purchases"), L("ExpenseRegister", "Statements", "expenses"),
                L("SalesByTitle", "Trend", "salesbytitle")),
        }),
        new CommandTab("Vouchers", new[]
        {
            G("Operations", L("ReceiptVoucher", "ReceiptVoucher", "voucher:Receipt"),
                L("PaymentVoucher", "PaymentVoucher", "voucher:Payment"), L("JournalVoucher", "JournalVoucher", "jv"),
                L("OpeningEntry", "Opening", "opening"), L("OpeningStock", "Stock", "openingstock")),
            G("Reports", L("VoucherRegister", "Statements", "vouchers"), L("TreasuryMovement", "Movement", "treasurymovement"),
                L("ReceiptsPayments", "Balances", "receiptspayments")),
        }),
        new CommandTab("Publishing", new[]
        {
            G("Organize", L("PrinterCard", "Print", "party:Printer")),
            G("Operations", L("PrintOrder", "Print", "printorder"), L("ReceiveEdition", "Stock", "receive"),
                L("ReceiptCounts", "Stocktake", "receiptcounts")),
            G("Analysis", L("EditionCost", "EditionCost", "editioncost"), L("TitleProfit", "Trend", "titleprofit")),
            G("Reports", L("EditionRegister", "Statements", "editionregister"), L("OpenPrintOrders", "Print", "openprintorders")),
        }),
        new CommandTab("Authors", new[]
        {
            G("Organize", L("AuthorCard", "Author", "party:Author"), L("Contract", "Contract", "contract")),
            G("Operations", L("Advance", "Advance", "advance"), L("RoyaltyAccrual", "Royalty", "royalty")),
            G("Reports", L("RoyaltyStatement", "Statements", "statement:Author"), L("AuthorDues", "Balances", "authordues"),
                L("AuthorAdvances", "Advance", "authoradvances"), L("ContractDates", "Contract", "contractregister")),
        }),
        new CommandTab("Distribution", new[]
        {
            G("Organize", L("DistributorCard", "Distributor", "party:Distributor")),
            G("Operations", L("ConsignmentDelivery", "Deliver", "consign"), L("ConsignmentSale", "SalesInvoice", "consignsale"),
                L("ConsignmentReturn", "ReturnIn", "consignreturn")),
            G("Reports", L("DistributorStatement", "Statements", "statement:Distributor"), L("ConsignmentStock", "Stock", "consignstock"),
                L("DistributorSales", "Trend", "distributorsales"), L("IdleDistributors", "Aging", "idledistributors")),
        }),
        new CommandTab("Inventory", new[]
        {
            G("Organize", L("ItemCard", "Stock", "items"), L("Covers", "Title", "covers"), L("Warehouses", "Warehouse", "warehouses"),
                L("PhonePair", "Phone", "phonepair")),
            G("Operations", L("Transfer", "Movement", "transfer"), L("Stocktake", "Stocktake", "stocktake"), L("WriteOff", "WriteOff", "writeoff"),
                L("WriteOffRequests", "WriteOff", "writeoffrequests")),
            G("Reports", L("ItemMovement", "Movement", "itemmoves"), L("StockBalances", "Balances", "stockbalances"),
                L("StockValuation", "Balances", "stockvaluation"), L("SlowBooks", "Aging", "slowbooks"),
                L("LowStock", "Trend", "lowstock"), L("StockAdjustments", "WriteOff", "stockadjustments"),
                L("TransferRegister", "Movement", "transferregister")),
        }),
        new CommandTab("PointOfSale", new[]
        {
            G("Organize", L("PosDevices", "Stock", "posdevices"), L("PosSettings", "Settings", "possettings")),
            G("Reports", L("PosShifts", "Statements", "posshifts")),
        }),
        new CommandTab("Parties", new[]
        {
            G("Organize", L("CustomerCard", "Customers", "party:Customer"), L("SupplierCard", "Suppliers", "party:Supplier")),
            G("Reports", L("PartyStatement", "Statements", "statement"), L("Aging", "Aging", "aging"),
                L("CustomerBalances", "Balances", "customerbalances"), L("SupplierBalances", "Balances", "supplierbalances"),
                L("IdleCustomers", "Aging", "idlecustomers"), L("ExpectedCash", "Trend", "expectedcash")),
        }),
        new CommandTab("Accounts", new[]
        {
            G("Organize", L("AccountCard", "AccountCard", "accountcard"), L("ChartOfAccounts", "Chart", "accounts")),
            G("Books", L("GeneralLedger", "Ledger", "ledger"), L("Journal", "Journal", "journal")),
            G("Approval", L("EntryRequests", "Journal", "entryrequests")),
            G("Balances", L("TrialBalance", "TrialBalance", "trial"), L("AccountBalances", "Balances", "balances")),
            G("Analysis", L("FinalAccounts", "Statements", "final"), L("Budget", "Budget", "budget"),
                L("PeriodComparison", "Trend", "periodcomparison"),
                L("CashFlow", "Movement", "cashflow"), L("VatSummary", "Balanced", "vatsummary")),
            G("Tools", L("BankReconciliation", "Balanced", "bankmatch"), L("PeriodClose", "YearClose", "periods")),
        }),
        new CommandTab("Reports", new[]
        {
            G("Center", L("ReportsCenter", "Statements", "reports")),
            G("Sections", ReportCatalog.Sections.Select(s => L(ReportCatalog.SectionCommand(s.Id), s.Icon, "reports:" + s.Id)).ToArray()),
        }),
        new CommandTab("Tools", new[]
        {
            G("Admin", L("Users", "Users", "users"), L("Permissions", "Permissions", "users"), L("UserActivity", "Journal", "useractivity")),
            G("Setup", L("DocumentPatterns", "Patterns", "patterns"), L("Options", "Settings", "options")),
            G("Year", L("YearClose", "YearClose", "periods")),
        }),
    };

    /// <summary>The Warehouse face's own tabs.</summary>
    public static IReadOnlyList<CommandTab> WarehouseTabs { get; } = new[]
    {
        new CommandTab("File", new[]
        {
            G("Program", L("Options", "Settings", "options"), L("Updates", "Update", "updates"), L("Help", "Statements", "help"),
                L("About", "Tips", "about")),
            G("Session", L("SignOut", "SignOut", "signout")),
        }),
        new CommandTab("WhReceive", new[]
        {
            G("Operations", L("WhPendingReceipts", "Statements", "whreceipts"), L("WhReceiveCount", "Stock", "whreceivecount")),
            G("Reports", L("WhReceiptLog", "Statements", "whreceiptlog"), L("WhReceiptDiffs", "Stocktake", "whreceiptdiffs")),
        }),
        new CommandTab("WhIssue", new[]
        {
            G("Operations", L("WhPendingIssues", "Statements", "whissues"), L("WhPick", "Deliver", "whpick")),
            G("Prints", L("WhPickList", "Print", "whissues"), L("WhIssueNote", "Print", "whissuenotes")),
            G("Reports", L("WhIssueLog", "Statements", "whissuelog"), L("WhUndelivered", "Aging", "whundelivered")),
        }),
        new CommandTab("WhTransfer", new[]
        {
            G("Operations", L("Transfer", "Movement", "transfer"), L("WhReceiveTransfer", "ReturnIn", "whreceivetransfer")),
            G("Fairs", L("WhFair", "Warehouse", "whfair"), L("WhFairMatch", "Balanced", "whfairmatch")),
            G("Reports", L("WhInTransit", "Movement", "whintransit"), L("WhTransfers", "Statements", "whtransfers")),
        }),
        new CommandTab("WhCount", new[]
        {
            G("Operations", L("WhStocktake", "Stocktake", "whstocktake"), L("WhCycleCount", "Stocktake", "whcyclecount"),
                L("WhWriteOffRequest", "WriteOff", "whwriteoff")),
            G("Reports", L("WhCountLog", "Statements", "whcountlog")),
        }),
        new CommandTab("WhReturns", new[]
        {
            G("Operations", L("WhPendingReturns", "Statements", "whreturns"), L("WhInspect", "ReturnIn", "whinspect")),
            G("Reports", L("WhReturnLog", "Statements", "whreturnlog")),
        }),
        new CommandTab("WhStock", new[]
        {
            G("Organize", L("WhBins", "Warehouse", "whbins"), L("WhCartons", "Stock", "whcartons"), L("WhLabels", "Print", "whlabels"),
                L("PhonePair", "Phone", "phonepair")),
            G("Reports", L("WhBalances", "Balances", "whbalances"), L("ItemMovement", "Movement", "itemmoves"),
                L("LowStock", "Trend", "lowstock")),
        }),
    };

    /// <summary>The tab Reports' own buttons live under.</summary>
    public static CommandTab MoreReports { get; } = new("Reports", new[]
    {
        G("RepSales", L("DailySummary", "Journal", "dailysummary"), L("SalesByCustomer", "Customers", "salesbycustomer"),
            L("SalesByMonth", "Trend", "salesbymonth"), L("TopTitles", "Trend", "toptitles"),
            L("SalesReturns", "Return", "salesreturns"), L("DiscountsGiven", "Balances", "discountsgiven")),
        G("RepPurchases", L("PurchasesBySupplier", "Suppliers", "purchasesbysupplier"), L("ExpensesByCategory", "Service", "expensesbycategory"),
            L("PrinterInvoices", "Print", "printerinvoices")),
    });
}
