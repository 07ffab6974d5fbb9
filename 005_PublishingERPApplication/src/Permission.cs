namespace PublishingERP.Application;

/// <summary>
/// صلاحيات المستخدم، علامات تُجمع. الاسم الثاني للصلاحية الواحدة يحمل قيمتها نفسها،
/// فالواجهة تسمّيها بما يناسب الشاشة والعملية تشترطها باسمها.
/// </summary>
[Flags]
public enum Permission
{
    None = 0,

    /// <summary>البيع وعروض الأسعار ومردودات المبيعات.</summary>
    Sales = 1 << 0,

    /// <summary>الشراء والمصروفات وأوامر الشراء ومردودات المشتريات.</summary>
    Purchases = 1 << 1,

    /// <summary>حركات المخزون: التحويل والجرد والصرف والاستلام.</summary>
    Inventory = 1 << 2,

    /// <summary>سندات القبض والصرف والسلف.</summary>
    Vouchers = 1 << 3,
    Payments = Vouchers,
    Treasury = Vouchers,

    /// <summary>القيود اليدوية والافتتاحية وطلبات تعديلها وإلغائها.</summary>
    Journal = 1 << 4,
    JournalEntriesPost = Journal,
    Opening = Journal,
    Accounting = Journal,

    /// <summary>الاطلاع على الحسابات والسجلات والتقارير، ومنها تقارير الضريبة.</summary>
    Reports = 1 << 5,
    ViewReports = Reports,
    Finance = Reports,
    Taxes = Reports,

    /// <summary>النشر: أوامر الطباعة والتسلّم والأمانات والإعدام وحقوق المؤلفين.</summary>
    Publishing = 1 << 6,
    Production = Publishing,
    Manufacturing = Publishing,

    /// <summary>واجهة المخزن وصفحاتها؛ صاحبها يُقيَّد بمخزن.</summary>
    Warehouse = 1 << 7,
    Warehouses = Warehouse,
    UseWarehouse = Warehouse,

    /// <summary>نقطة البيع: الوردية والإيصالات ومردوداتها.</summary>
    PointOfSale = 1 << 8,
    UsePos = PointOfSale,

    /// <summary>البطاقات: الحسابات والأطراف والأصناف والمواقع والكتب والعقود والأغلفة والاستيراد.</summary>
    Cards = 1 << 9,
    Cover = Cards,

    /// <summary>الموازنة التقديرية.</summary>
    Budget = 1 << 10,

    /// <summary>إقفال الفترات والسنة وإعادة فتحها.</summary>
    Periods = 1 << 11,

    /// <summary>النسخ الاحتياطي والاستعادة.</summary>
    Backup = 1 << 12,

    All = (1 << 13) - 1,
}
