using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Countries.Egypt;

/// <summary>
/// Country pack for Egypt: EGP currency and an Arabic chart of accounts.
/// </summary>
public sealed class EgyptPack : ICountryPack
{
    /// <summary>Shared instance.</summary>
    public static EgyptPack Instance { get; } = new();

    /// <inheritdoc />
    public string Code => "EG";

    /// <inheritdoc />
    public Currency Currency { get; } = new("EGP", 2);

    /// <inheritdoc />
    public IReadOnlyList<Account> SuggestedChart { get; } = new Account[]
    {
        // A - الأصول
        new("1", "الأصول", AccountType.Asset),
        new("11", "النقدية وما في حكمها", AccountType.Asset, ParentCode: "1"),
        new("1110", "النقدية بالخزينة", AccountType.Asset, IsPostable: true, ParentCode: "11"),
        new("1120", "البنك", AccountType.Asset, IsPostable: true, ParentCode: "11"),
        new("12", "العملاء", AccountType.Asset, ParentCode: "1"),
        new("1210", "عملاء", AccountType.Asset, IsPostable: true, ParentCode: "12"),
        new("13", "المخزون", AccountType.Asset, ParentCode: "1"),
        new("1310", "مخزون الكتب والبضاعة", AccountType.Asset, IsPostable: true, ParentCode: "13"),
        new("1315", "مخزون لدى الموزعين - أمانة", AccountType.Asset, IsPostable: true, ParentCode: "13"),
        new("1320", "مخزون الخامات", AccountType.Asset, IsPostable: true, ParentCode: "13"),
        new("1330", "تكاليف ما قبل النشر", AccountType.Asset, IsPostable: true, ParentCode: "13"),
        new("14", "الضرائب المدينة", AccountType.Asset, ParentCode: "1"),
        new("1410", "ضريبة القيمة المضافة - مدخلات", AccountType.Asset, IsPostable: true, ParentCode: "14"),
        new("15", "أوراق القبض", AccountType.Asset, ParentCode: "1"),
        new("1510", "شيكات تحت التحصيل", AccountType.Asset, IsPostable: true, ParentCode: "15"),

        // L - الخصوم
        new("2", "الخصوم", AccountType.Liability),
        new("21", "الموردون والمستحقات", AccountType.Liability, ParentCode: "2"),
        new("2110", "موردون", AccountType.Liability, IsPostable: true, ParentCode: "21"),
        new("2115", "بضاعة مستلمة لم تُفوتر", AccountType.Liability, IsPostable: true, ParentCode: "21"),
        new("2120", "مستحق عمولات الموزعين", AccountType.Liability, IsPostable: true, ParentCode: "21"),
        new("2130", "التزام حقوق المؤلفين", AccountType.Liability, IsPostable: true, ParentCode: "21"),
        new("24", "الضرائب الدائنة", AccountType.Liability, ParentCode: "2"),
        new("2410", "ضريبة القيمة المضافة - مخرجات", AccountType.Liability, IsPostable: true, ParentCode: "24"),
        new("25", "أوراق الدفع", AccountType.Liability, ParentCode: "2"),
        new("2510", "شيكات صادرة لم تُصرف", AccountType.Liability, IsPostable: true, ParentCode: "25"),

        // EQ - حقوق الملكية
        new("3", "حقوق الملكية", AccountType.Equity),
        new("3110", "رأس المال", AccountType.Equity, IsPostable: true, ParentCode: "3"),
        new("3120", "الأرباح/الخسائر المرحلة", AccountType.Equity, IsPostable: true, ParentCode: "3"),

        // R - الإيرادات
        new("4", "الإيرادات", AccountType.Revenue),
        new("4110", "إيرادات مبيعات الكتب", AccountType.Revenue, IsPostable: true, ParentCode: "4"),
        new("4120", "مردودات المبيعات", AccountType.Revenue, IsPostable: true, ParentCode: "4"),
        new("4910", "أرباح فروق جرد", AccountType.Revenue, IsPostable: true, ParentCode: "4"),

        // Costs - التكاليف
        new("5", "التكاليف", AccountType.Expense),
        new("51", "تكلفة المبيعات", AccountType.Expense, ParentCode: "5"),
        new("5110", "تكلفة المبيعات", AccountType.Expense, IsPostable: true, ParentCode: "51"),
        new("52", "تكاليف التشغيل", AccountType.Expense, ParentCode: "5"),
        new("5210", "تحرير وترجمة وتصميم", AccountType.Expense, IsPostable: true, ParentCode: "52"),
        new("5220", "حقوق المؤلفين", AccountType.Expense, IsPostable: true, ParentCode: "52"),
        new("5230", "عمولات الموزعين", AccountType.Expense, IsPostable: true, ParentCode: "52"),
        new("5240", "شحن ونقل", AccountType.Expense, IsPostable: true, ParentCode: "52"),
        new("5250", "تسويق ومعارض", AccountType.Expense, IsPostable: true, ParentCode: "52"),
        new("5260", "هالك وعجز المخزون", AccountType.Expense, IsPostable: true, ParentCode: "52"),

        // E - المصروفات
        new("6", "المصروفات العامة والإدارية", AccountType.Expense),
        new("6110", "رواتب وأجور", AccountType.Expense, IsPostable: true, ParentCode: "6"),
        new("6120", "إيجارات", AccountType.Expense, IsPostable: true, ParentCode: "6"),
        new("6130", "كهرباء ومياه واتصالات", AccountType.Expense, IsPostable: true, ParentCode: "6"),
        new("6140", "مصروفات مكتبية وأخرى", AccountType.Expense, IsPostable: true, ParentCode: "6"),
        new("6150", "فروق الصندوق", AccountType.Expense, IsPostable: true, ParentCode: "6")
    };

    /// <inheritdoc />
    public IReadOnlyDictionary<string, string> SuggestedMapping { get; } =
        new Dictionary<string, string>
        {
            ["Cash"] = "1110",
            ["Bank"] = "1120",
            ["AR.Trade"] = "1210",
            ["Inventory.Books"] = "1310",
            ["Inventory.Consignment"] = "1315",
            ["Inventory.Materials"] = "1320",
            ["PrePublication.Asset"] = "1330",
            ["Tax.Input"] = "1410",
            ["Notes.Receivable"] = "1510",
            ["Notes.Payable"] = "2510",
            ["AP.Trade"] = "2110",
            ["GRNI"] = "2115",
            ["AP.Distributor"] = "2120",
            ["Liability.Royalty"] = "2130",
            ["Tax.Output"] = "2410",
            ["Revenue.Sales"] = "4110",
            ["Revenue.SalesReturns"] = "4120",
            ["Revenue.StocktakeGain"] = "4910",
            ["Equity.RetainedEarnings"] = "3120",
            ["COGS"] = "5110",
            ["Expense.Editorial"] = "5210",
            ["Expense.Royalty"] = "5220",
            ["Expense.DistributorCommission"] = "5230",
            ["Expense.InventoryLoss"] = "5260",
            ["Cash.Difference"] = "6150"
        };
}
