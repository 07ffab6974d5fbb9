using System.Collections.Generic;
using PublishingERP.Domain;

namespace PublishingERP.Countries.Arab;

/// <summary>
/// The shared general chart-of-accounts every Arab country pack suggests.
/// It is an editable starting point, not a rigid standard — countries, firms, and regulators
/// differ, so each firm adopts its own accounts.
/// </summary>
internal static class GeneralChart
{
    /// <summary>
    /// Codes form a hierarchy by prefix: one digit is a class, two digits a group, four digits a
    /// postable account. Only IsPostable accounts take entries; the headers only sum their children.
    /// Each ParentCode must name a code that appears in this list. For example, 1315 rolls up to 13,
    /// then to 1. Class 3 and class 6 accounts hang straight off the one-digit class, with no
    /// two-digit group. Codes 1315 and 2115 sit between their neighbours so later inserts keep the
    /// numeric order. Sales returns (4120) and stocktake gains (4910) are revenue-type accounts,
    /// not a separate contra type, so returns reduce revenue by posting on the debit side.
    /// </summary>
    public static IReadOnlyList<Account> Chart { get; } = new[]
    {
        new Account("1",    "الأصول",               AccountType.Asset),
        new Account("11",   "النقدية وما في حكمها", AccountType.Asset, ParentCode: "1"),
        new Account("1110", "النقدية بالخزينة",     AccountType.Asset, IsPostable: true, ParentCode: "11"),
        new Account("1120", "البنك",                AccountType.Asset, IsPostable: true, ParentCode: "11"),

        new Account("12",   "العملاء",              AccountType.Asset, ParentCode: "1"),
        new Account("1210", "عملاء",                AccountType.Asset, IsPostable: true, ParentCode: "12"),

        new Account("13",   "المخزون",              AccountType.Asset, ParentCode: "1"),
        new Account("1310", "مخزون الكتب والبضاعة", AccountType.Asset, IsPostable: true, ParentCode: "13"),
        new Account("1315", "مخزون لدى الموزعين - أمانة", AccountType.Asset, IsPostable: true, ParentCode: "13"),
        new Account("1320", "مخزون الخامات",        AccountType.Asset, IsPostable: true, ParentCode: "13"),
        new Account("1330", "تكاليف ما قبل النشر",  AccountType.Asset, IsPostable: true, ParentCode: "13"),

        new Account("14",   "الضرائب المدينة",      AccountType.Asset, ParentCode: "1"),
        new Account("1410", "ضريبة القيمة المضافة - مدخلات", AccountType.Asset, IsPostable: true, ParentCode: "14"),

        // Notes receivable — cheques from debtors pending collection.
        // Distinct from customer receivables.
        new Account("15",   "أوراق القبض",          AccountType.Asset, ParentCode: "1"),
        new Account("1510", "شيكات تحت التحصيل",    AccountType.Asset, IsPostable: true, ParentCode: "15"),

        new Account("2",    "الخصوم",               AccountType.Liability),
        new Account("21",   "الموردون والمستحقات",  AccountType.Liability, ParentCode: "2"),
        new Account("2110", "موردون",              AccountType.Liability, IsPostable: true, ParentCode: "21"),
        // Goods-received-not-invoiced (GRNI) clearing — separates the liability
        // for delivered-but-unbilled goods from true trade payables.
        new Account("2115", "بضاعة مستلمة لم تُفوتر", AccountType.Liability, IsPostable: true, ParentCode: "21"),
        new Account("2120", "مستحق عمولات الموزعين", AccountType.Liability, IsPostable: true, ParentCode: "21"),
        new Account("2130", "التزام حقوق المؤلفين", AccountType.Liability, IsPostable: true, ParentCode: "21"),

        new Account("24",   "الضرائب الدائنة",      AccountType.Liability, ParentCode: "2"),
        new Account("2410", "ضريبة القيمة المضافة - مخرجات", AccountType.Liability, IsPostable: true, ParentCode: "24"),

        // Notes payable — cheques issued to creditors not yet presented/cleared.
        new Account("25",   "أوراق الدفع",          AccountType.Liability, ParentCode: "2"),
        new Account("2510", "شيكات صادرة لم تُصرف",  AccountType.Liability, IsPostable: true, ParentCode: "25"),

        new Account("3",    "حقوق الملكية",         AccountType.Equity),
        new Account("3110", "رأس المال",            AccountType.Equity, IsPostable: true, ParentCode: "3"),
        new Account("3120", "الأرباح/الخسائر المرحلة", AccountType.Equity, IsPostable: true, ParentCode: "3"),

        new Account("4",    "الإيرادات",            AccountType.Revenue),
        new Account("4110", "إيرادات مبيعات الكتب", AccountType.Revenue, IsPostable: true, ParentCode: "4"),
        new Account("4120", "مردودات المبيعات",     AccountType.Revenue, IsPostable: true, ParentCode: "4"),
        new Account("4910", "أرباح فروق جرد",       AccountType.Revenue, IsPostable: true, ParentCode: "4"),

        new Account("5",    "التكاليف",             AccountType.Expense),
        new Account("51",   "تكلفة المبيعات",       AccountType.Expense, ParentCode: "5"),
        new Account("5110", "تكلفة المبيعات",       AccountType.Expense, IsPostable: true, ParentCode: "51"),
        new Account("52",   "تكاليف التشغيل",       AccountType.Expense, ParentCode: "5"),
        new Account("5210", "تحرير وترجمة وتصميم", AccountType.Expense, IsPostable: true, ParentCode: "52"),
        new Account("5220", "حقوق المؤلفين",        AccountType.Expense, IsPostable: true, ParentCode: "52"),
        new Account("5230", "عمولات الموزعين",      AccountType.Expense, IsPostable: true, ParentCode: "52"),
        new Account("5240", "شحن ونقل",             AccountType.Expense, IsPostable: true, ParentCode: "52"),
        new Account("5250", "تسويق ومعارض",         AccountType.Expense, IsPostable: true, ParentCode: "52"),
        new Account("5260", "هالك وعجز المخزون",    AccountType.Expense, IsPostable: true, ParentCode: "52"),

        new Account("6",    "المصروفات العامة والإدارية", AccountType.Expense),
        new Account("6110", "رواتب وأجور", AccountType.Expense, IsPostable: true, ParentCode: "6"),
        new Account("6120", "إيجارات", AccountType.Expense, IsPostable: true, ParentCode: "6"),
        new Account("6130", "كهرباء ومياه واتصالات", AccountType.Expense, IsPostable: true, ParentCode: "6"),
        new Account("6140", "مصروفات مكتبية وأخرى", AccountType.Expense, IsPostable: true, ParentCode: "6"),
        new Account("6150", "فروق الصندوق", AccountType.Expense, IsPostable: true, ParentCode: "6"),
    };

    public static IReadOnlyDictionary<string, string> Mapping { get; } = new Dictionary<string, string>
    {
        ["Cash"]                    = "1110",
        ["Bank"]                    = "1120",
        ["AR.Trade"]                = "1210",
        ["Inventory.Books"]         = "1310",
        ["Inventory.Consignment"]   = "1315",
        ["Inventory.Materials"]     = "1320",
        ["PrePublication.Asset"]    = "1330",
        ["Tax.Input"]               = "1410",
        ["Notes.Receivable"]        = "1510",
        ["Notes.Payable"]           = "2510",
        ["AP.Trade"]                = "2110",
        ["GRNI"]                    = "2115",
        ["AP.Distributor"]          = "2120",
        ["Liability.Royalty"]       = "2130",
        ["Tax.Output"]              = "2410",
        ["Revenue.Sales"]           = "4110",
        ["Revenue.SalesReturns"]    = "4120",
        ["Revenue.StocktakeGain"]   = "4910",
        ["Equity.RetainedEarnings"] = "3120",
        ["COGS"]                    = "5110",
        ["Expense.Editorial"]       = "5210",
        ["Expense.Royalty"]         = "5220",
        ["Expense.DistributorCommission"] = "5230",
        ["Expense.InventoryLoss"]   = "5260",
        ["Cash.Difference"]         = "6150",
    };
}
