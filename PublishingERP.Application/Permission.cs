namespace PublishingERP.Application;

/// <summary>
/// صلاحيات المستخدم، علامات تُجمع. الاسم الآخر للصلاحية الواحدة يحمل قيمتها نفسها،
/// فالواجهة تسمّيها بما يناسب الشاشة والعملية تشترطها باسمها؛ والاسم الأخير في كل صلاحية
/// هو ما تُكتب به.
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
    Payments = 1 << 3,
    Treasury = Payments,
    Vouchers = Payments,

    /// <summary>القيود اليدوية والافتتاحية وطلبات تعديلها وإلغائها.</summary>
    JournalEntriesPost = 1 << 4,
    Opening = JournalEntriesPost,
    Accounting = JournalEntriesPost,
    Journal = JournalEntriesPost,

    /// <summary>الاطلاع على الحسابات والسجلات والتقارير، ومنها تقارير الضريبة.</summary>
    ViewReports = 1 << 5,
    Finance = ViewReports,
    Taxes = ViewReports,
    Reports = ViewReports,

    /// <summary>النشر: أوامر الطباعة والتسلّم والأمانات والإعدام وحقوق المؤلفين.</summary>
    Production = 1 << 6,
    Manufacturing = Production,
    Publishing = Production,

    /// <summary>واجهة المخزن وصفحاتها؛ صاحبها يُقيَّد بمخزن.</summary>
    UseWarehouse = 1 << 7,
    Warehouses = UseWarehouse,
    Warehouse = UseWarehouse,

    /// <summary>نقطة البيع: الوردية والإيصالات ومردوداتها.</summary>
    UsePos = 1 << 8,
    PointOfSale = UsePos,

    /// <summary>البطاقات: الحسابات والأطراف والأصناف والمواقع والكتب والعقود والأغلفة والاستيراد.</summary>
    Cover = 1 << 9,
    Cards = Cover,

    /// <summary>الموازنة التقديرية.</summary>
    Budget = 1 << 10,

    /// <summary>إقفال الفترات والسنة وإعادة فتحها.</summary>
    Periods = 1 << 11,

    /// <summary>النسخ الاحتياطي والاستعادة.</summary>
    Backup = 1 << 12,

    All = (1 << 13) - 1,
}
