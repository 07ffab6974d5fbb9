namespace PublishingERP.Domain;

/// <summary>
/// الأدوار المحاسبية التي يرحّل عليها الدفتر تلقائيًا. المستخدم يربط كل
/// دور برمز حسابه في دليله؛ الترحيلة تستعمل الدور لا الرمز، فتبقى
/// مستقلة عن شجرة الحسابات التي قد تتغير.
/// </summary>
public static class AccountRole
{
    /// <summary>
    /// Role keys are stable strings, not account codes; renaming one breaks every existing mapping
    /// that uses it.
    /// </summary>
    public const string InventoryBooks = "Inventory.Books";
    public const string InventoryConsignment = "Inventory.Consignment";
    public const string InventoryMaterials = "Inventory.Materials";
    public const string PrePublicationTarget = "PrePublication.Target";
    public const string PrePublicationAsset = "PrePublication.Asset";
    public const string ExpenseEditorial = "Expense.Editorial";

    /// <summary>استحقاق مشتريات/خدمة واردة لم يصلها المستند المالي بعد (فاتورة المورّد أو الإقرار).</summary>
    public const string GoodsReceivedNotInvoiced = "GRNI";

    /// <summary>
    /// PayableTrade, PayableDistributor, ReceivableTrade and LiabilityRoyalty are in
    /// PartyControlled: the party decides their account.
    /// </summary>
    public const string PayableTrade = "AP.Trade";
    public const string PayableDistributor = "AP.Distributor";
    public const string ReceivableTrade = "AR.Trade";
    /// <summary>
    /// Cash and Bank are listed in Overridable, so a document may name its own account in their
    /// place.
    /// </summary>
    public const string Cash = "Cash";
    public const string Bank = "Bank";
    public const string NotesReceivable = "Notes.Receivable";
    public const string NotesPayable = "Notes.Payable";
    public const string RevenueSales = "Revenue.Sales";
    public const string RetainedEarnings = "Equity.RetainedEarnings";
    public const string RevenueSalesReturns = "Revenue.SalesReturns";

    public const string TaxOutput = "Tax.Output";
    public const string TaxInput = "Tax.Input";
    public const string Cogs = "COGS";
    public const string ExpenseDistributorCommission = "Expense.DistributorCommission";
    public const string ExpenseRoyalty = "Expense.Royalty";
    public const string LiabilityRoyalty = "Liability.Royalty";

    // فروق المطابقة: خسائر المخزون وزيادات الجرد وفرق الصندوق.
    public const string ExpenseInventoryLoss = "Expense.InventoryLoss";
    public const string RevenueStocktakeGain = "Revenue.StocktakeGain";
    public const string CashDifference = "Cash.Difference";

    /// <summary>
    /// الأدوار التي قد يحلّ محلها في الترحيلة حساب مذكور في المستند نفسه:
    /// النقدية والبنك.
    /// </summary>
    public static IReadOnlyList<string> Overridable { get; } = [Cash, Bank];

    /// <summary>
    /// أدوار يحدّد حسابها الطرف: ذمّة العميل والمورّد، وحساب شركة التوزيع،
    /// وحساب حقوق المؤلف.
    /// </summary>
    public static IReadOnlyList<string> PartyControlled { get; } =
        [ReceivableTrade, PayableTrade, PayableDistributor, LiabilityRoyalty];
}
