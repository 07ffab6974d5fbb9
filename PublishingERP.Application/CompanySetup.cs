using System.Globalization;
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// Creating a company is a deliberate, reviewed act. Everything it leaves behind is something a real
/// deployment would otherwise have to re-enter by hand: the country's chart, its reporting codes,
/// which rule posts to which account, and a calendar that is usable on day one.
/// </summary>
public sealed record CompanyBlueprint(string CompanyId, string CompanyName, string BranchId,
    Currency Currency, AccountingPolicy Policy, ChartOfAccounts Chart, AccountMapping Mapping,
    FiscalCalendar Calendar, IReadOnlyList<DocumentType> DocumentTypes, IReadOnlyList<StockLocation> Locations,
    string CountryCode, UserAccount Admin);

public static class StandardDocumentTypes
{
    /// <summary>
    /// Every numbered ledger a posting uses, named for the accounting-matrix contract it routes
    /// through. Handbook §8.1 requires "لكل معاملة رقمها وmetadata منتظمة للأرشفة" — an unnumbered
    /// posting cannot be audited.
    /// </summary>
    public static IReadOnlyList<DocumentType> All { get; } =
    [
        new("SRVINV", "فاتورة خدمة", "SRV", "PrePublication.Service.Purchase"),
        new("PRO", "أمر طباعة", "PRO"),
        new("GRN", "إذن استلام طبعة", "GRN", "Printing.External.Receipt"),
        new("PINV", "فاتورة مطبعة", "PIN", "Printing.External.SupplierInvoice"),
        new("SINV", "فاتورة بيع", "INV", "Sale.Cash"),
        new("CDLV", "إذن تسليم أمانة", "CDL", "Consignment.Delivery"),
        new("CSAL", "إقرار مبيعات موزع", "CSL", "Consignment.Sale"),
        new("CRET", "ارتجاع من موزع", "CRT", "Consignment.Return"),
        new("ADJ", "تسوية مخزون", "ADJ", "Inventory.WriteOff"),
        new("STK", "تسوية جرد", "STK", "Stocktake.Adjust"),
        new("OST", "أرصدة مخزون افتتاحية", "OST"),
        new("ROY", "كشف نسبة المؤلف", "ROY", "Royalty.Accrual"),
        new("RCV", "سند قبض", "RCV", "Voucher.Receipt"),
        new("PAY", "سند صرف", "PAY", "Voucher.Payment"),
        new("JV", "قيد يومية", "JV", "Voucher.Journal"),
        new("OPN", "قيد افتتاحي", "OPN", "Voucher.Opening"),
        new("SRET", "مرتجع مبيعات", "SRT", "SaleReturn.Credit"),
        new("QUO", "عرض سعر", "QUO"),
        new("POR", "أمر شراء", "POR"),
        new("PURI", "فاتورة شراء", "PUR", "Purchase.Books.Credit"),
        new("PURT", "مرتجع مشتريات", "PRT", "PurchaseReturn.Books.Credit"),
        new("EXP", "فاتورة مصروف", "EXP", "Expense.Purchase"),
        new("TRN", "إذن تحويل مخزني", "TRN"),
        new("ISS", "إذن صرف", "ISS"),
        new("RCN", "محضر عدّ استلام", "RCN"),
        new("RIN", "فحص مرتجع", "RIN"),
        new("FAIR", "معرض كتاب", "FAR"),
        new("WOR", "طلب هالك", "WOR"),
        new("POSI", "فاتورة وردية نقطة بيع", "PSI", "Pos.Sale"),
    ];
}

/// <summary>Seeds a fresh company.</summary>
public static class CompanySetup
{
    /// <summary>
    /// The single warehouse every new company is given; other code may refer to this id.
    /// </summary>
    public const string MainWarehouseId = "WH-MAIN";

    public static CompanyBlueprint Build(SetupRequest r, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(r.CompanyName)) throw new DomainException("اسم الشركة مطلوب.");
        if (string.IsNullOrWhiteSpace(r.CompanyId) || string.IsNullOrWhiteSpace(r.BranchId))
            throw new DomainException("رمز الشركة ورمز الفرع مطلوبان.");
        // A null policy is rejected rather than defaulted; the pattern also binds the non-null
        // value used below.
        if (r.PrePublicationPolicy is not { } policy)
            throw new DomainException(
                "سياسة تكاليف ما قبل النشر قرار محاسبي يُختار صراحةً؛ لا قيمة افتراضية لها (ADR-005).");
        // Tax rate is a decimal fraction strictly below 100%.
        if (r.VatRate < 0m || r.VatRate >= 1m)
            throw new DomainException("نسبة الضريبة كسر بين الصفر والواحد، مثل 0.14.");
        // Years are limited to four digits starting with 2.
        if (r.FiscalYear is < 2000 or > 2999) throw new DomainException("السنة المالية خارج المدى.");
        UserRules.Validate(r.AdminUserId, r.AdminDisplayName, r.AdminPassword);

        var chart = new ChartOfAccounts();
        foreach (var a in r.Country.SuggestedChart) chart.Add(a);
        // Every account with a parent has that parent looked up, so a chart whose parent code is
        // absent stops setup here rather than at the first rollup.
        foreach (var child in chart.All.Where(a => a.ParentCode is not null))
            chart.Get(child.ParentCode!);

        var mapping = new AccountMapping();
        foreach (var (role, code) in r.Country.SuggestedMapping)
        {
            // A role may only point at a postable account; mapping it to a grouping account would
            // let postings land on a total.
            if (!chart.Get(code).IsPostable)
                throw new DomainException($"الدور {role} مربوط بحساب تجميعي {code}.");
            mapping.Map(role, code);
        }

        // ADR-005: the cost policy is an explicit, auditable selection — never a silent default.
        var policyObj = new AccountingPolicy(policy, r.VatRate);
        // Applied before the matrix check below, so roles the chosen policy maps count as mapped.
        policyObj.Apply(mapping);

        // The accounting matrix resolves a document to an account *at posting time*. A role with no
        // mapping would fail the first real posting; setup is where that becomes a question asked
        // once, up front, instead of an exception the first time money moves.
        var matrix = DefaultAccountingMatrix.Build();
        // Every role used by any rule line of the default matrix must resolve; Distinct keeps a
        // role named by many rules to one entry in the error text.
        var everyRole = matrix.All.SelectMany(rule => rule.Lines.Select(l => l.Role)).Distinct();
        var missing = everyRole.Where(role => !mapping.IsMapped(role)).ToList();
        // All missing roles are reported together, so one failed setup lists every gap at once.
        if (missing.Count > 0)
            throw new DomainException(
                "أدوار محاسبية بلا حساب في الدليل المقترح: " + string.Join("، ", missing) + ".");

        var calendar = new FiscalCalendar();
        // All twelve months of the chosen year are opened, so documents can be dated anywhere in
        // that year from the start.
        for (var m = 1; m <= 12; m++) calendar.Open(r.FiscalYear, m);

        // The admin starts with every permission and a hashed password; the name is trimmed, while
        // the id is stored as passed to the validator.
        var admin = new UserAccount(r.AdminUserId, r.AdminDisplayName.Trim(), PasswordHasher.Hash(r.AdminPassword),
            true, nowUtc, true, Permission.All, "ar");
        // Identifiers and name are trimmed so stray spaces in the request never become part of
        // stored keys.
        return new CompanyBlueprint(r.CompanyId.Trim(), r.CompanyName.Trim(), r.BranchId.Trim(),
            r.Currency, policyObj, chart, mapping, calendar, StandardDocumentTypes.All,
            [new StockLocation(MainWarehouseId, "المخزن الرئيسي", LocationKind.Own)], r.Country.Code, admin);
    }
}
