/*
 * Builds the default posting matrix, mapping each accounting event type name to the debit and
 * credit lines it expands into. Each line rule names an account role, a side and the key of an
 * amount the event supplies. An example is the "Amount" that AccrueLumpSum attaches with With for
 * "Royalty.Accrual". A rule's lines balance only when the event's amounts satisfy that rule's
 * arithmetic, such as Gross equal to Net plus Tax.
 */
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// مصفوفة الترحيل الافتراضية: كل نوع حركة محاسبية كم يُفصّل إلى أسطر. كل هوية
/// تضع مصفوفتها كما تضع دليل حساباتها؛ هذه للنموذج فقط.
/// </summary>
public static class DefaultAccountingMatrix
{
    /// <summary>
    /// Every call returns a newly built set; nothing is cached here, so changes made to one result
    /// stay out of the others.
    /// </summary>
    public static PostingRuleSet Build()
    {
        var rules = new PostingRuleSet();

        // ─── ما قبل النشر ──────────────────────────────────────────────
        rules.Define("PrePublication.Service.Purchase",
            new PostingLineRule("PrePublication.Target", Side.Debit, "Net", "تكلفة ما قبل النشر"),
            new PostingLineRule("Tax.Input", Side.Debit, "Tax", "ضريبة مدخلات"),
            new PostingLineRule("AP.Trade", Side.Credit, "Gross", "مستحق للمورد"));

        // ─── طباعة خارجية ──────────────────────────────────────────────
        rules.Define("Printing.External.Receipt",
            new PostingLineRule("Inventory.Books", Side.Debit, "Cost", "استلام طبعة بالمخزن"),
            new PostingLineRule("GRNI", Side.Credit, "PrintCost", "بضاعة مستلمة لم تُفوتر"),
            new PostingLineRule("PrePublication.Target", Side.Credit, "PrePublicationTransfer", "تحميل تكلفة ما قبل النشر على الطبعة"));
        // Debits GRNI by Net to clear what the receipt above credited by PrintCost. That receipt
        // balances only when Cost equals PrintCost plus PrePublicationTransfer, e.g. 8,000 + 2,000
        // = 10,000 into Inventory.Books. Its transfer also credits PrePublication.Target, which
        // the pre-publication service purchase debited.
        rules.Define("Printing.External.SupplierInvoice",
            new PostingLineRule("GRNI", Side.Debit, "Net", "تسوية البضاعة المستلمة"),
            new PostingLineRule("Tax.Input", Side.Debit, "Tax", "ضريبة مدخلات"),
            new PostingLineRule("AP.Trade", Side.Credit, "Gross", "مستحق للمطبعة"));

        // ─── المبيعات ──────────────────────────────────────────────────
        rules.Define("Sale.Cash",
            new PostingLineRule("Cash", Side.Debit, "Gross", "تحصيل نقدي"),
            new PostingLineRule("Revenue.Sales", Side.Credit, "Net", "إيراد مبيعات"),
            new PostingLineRule("Tax.Output", Side.Credit, "Tax", "ضريبة مخرجات"));
        // Same revenue and tax split as Sale.Cash; only the debit moves from Cash to AR.Trade, so
        // Gross must equal Net plus Tax in both.
        rules.Define("Sale.Credit",
            new PostingLineRule("AR.Trade", Side.Debit, "Gross", "ذمم عملاء"),
            new PostingLineRule("Revenue.Sales", Side.Credit, "Net", "إيراد مبيعات"),
            new PostingLineRule("Tax.Output", Side.Credit, "Tax", "ضريبة مخرجات"));
        // The cost leg is its own event type, so Sale.Cash and Sale.Credit by themselves leave
        // inventory untouched; both lines read the same Cost key.
        rules.Define("Sale.COGS",
            new PostingLineRule("COGS", Side.Debit, "Cost", "تكلفة المبيعات"),
            new PostingLineRule("Inventory.Books", Side.Credit, "Cost", "صرف من المخزون"));

        // ─── الأمانة ────────────────────────────────────────────────────
        rules.Define("Consignment.Delivery",
            new PostingLineRule("Inventory.Consignment", Side.Debit, "Cost", "مخزون لدى الموزع"),
            new PostingLineRule("Inventory.Books", Side.Credit, "Cost", "خروج من مخزن الناشر"));
        // Three self-balancing pairs in one entry: Gross against Net plus Tax, Cost against Cost,
        // and Commission against Commission. With Net 1,000, Tax 150 and Gross 1,150, AR.Trade
        // takes 1,150 while revenue and tax take 1,000 and 150.
        rules.Define("Consignment.Sale",
            new PostingLineRule("AR.Trade", Side.Debit, "Gross", "مستحق على الموزع"),
            new PostingLineRule("Revenue.Sales", Side.Credit, "Net", "إيراد مبيعات الموزع"),
            new PostingLineRule("Tax.Output", Side.Credit, "Tax", "ضريبة مخرجات"),
            new PostingLineRule("COGS", Side.Debit, "Cost", "تكلفة المبيعات"),
            new PostingLineRule("Inventory.Consignment", Side.Credit, "Cost", "صرف من مخزون الأمانة"),
            new PostingLineRule("Expense.DistributorCommission", Side.Debit, "Commission", "عمولة الموزع"),
            new PostingLineRule("AP.Distributor", Side.Credit, "Commission", "مستحق عمولة للموزع"));
        // Mirrors Consignment.Delivery with the sides swapped, moving Cost from
        // Inventory.Consignment back to Inventory.Books.
        rules.Define("Consignment.Return",
            new PostingLineRule("Inventory.Books", Side.Debit, "Cost", "ارتجاع من الموزع"),
            new PostingLineRule("Inventory.Consignment", Side.Credit, "Cost", "تخفيض مخزون الأمانة"));

        // ─── الحقوق والجرد ─────────────────────────────────────────────
        rules.Define("Royalty.Accrual",
            new PostingLineRule("Expense.Royalty", Side.Debit, "Amount", "مصروف حقوق المؤلف"),
            new PostingLineRule("Liability.Royalty", Side.Credit, "Amount", "التزام حقوق"));
        // Clears the Liability.Royalty that Royalty.Accrual credited, paying out of Bank.
        rules.Define("Royalty.Settlement",
            new PostingLineRule("Liability.Royalty", Side.Debit, "Amount", "سداد حقوق"),
            new PostingLineRule("Bank", Side.Credit, "Amount", "من البنك"));
        // Unlike the stocktake rule, a write-off uses a single Cost key and touches only
        // Inventory.Books.
        rules.Define("Inventory.WriteOff",
            new PostingLineRule("Expense.InventoryLoss", Side.Debit, "Cost", "هالك مخزون"),
            new PostingLineRule("Inventory.Books", Side.Credit, "Cost", "إعدام كمية"));
        // Balances when Shortage equals Shortage.Books plus Shortage.Materials and Surplus equals
        // Surplus.Books plus Surplus.Materials. For example, a books shortage of 300 and a
        // materials shortage of 200 require Shortage 500.
        rules.Define("Stocktake.Adjust",
            new PostingLineRule("Expense.InventoryLoss", Side.Debit, "Shortage", "عجز جرد"),
            new PostingLineRule("Inventory.Books", Side.Credit, "Shortage.Books", "عجز جرد — كتب"),
            new PostingLineRule("Inventory.Materials", Side.Credit, "Shortage.Materials", "عجز جرد — خامات"),
            new PostingLineRule("Inventory.Books", Side.Debit, "Surplus.Books", "زيادة جرد — كتب"),
            new PostingLineRule("Inventory.Materials", Side.Debit, "Surplus.Materials", "زيادة جرد — خامات"),
            new PostingLineRule("Revenue.StocktakeGain", Side.Credit, "Surplus", "أرباح فروق جرد"));

        // ─── الموردون والعملاء ─────────────────────────────────────────
        rules.Define("Supplier.Payment",
            new PostingLineRule("AP.Trade", Side.Debit, "Amount", "سداد لمورد"),
            new PostingLineRule("Bank", Side.Credit, "Amount", "من البنك"));
        // Customer receipts land in Cash, whereas Supplier.Payment above draws on Bank.
        rules.Define("Customer.Receipt",
            new PostingLineRule("Cash", Side.Debit, "Amount", "تحصيل من عميل"),
            new PostingLineRule("AR.Trade", Side.Credit, "Amount", "تخفيض الذمم"));

        // ─── مرتجع المبيعات ────────────────────────────────────────────
        rules.Define("SaleReturn.Cash",
            new PostingLineRule("Revenue.SalesReturns", Side.Debit, "Net", "مردودات مبيعات"),
            new PostingLineRule("Tax.Output", Side.Debit, "Tax", "رد ضريبة مخرجات"),
            new PostingLineRule("Cash", Side.Credit, "Gross", "رد نقدي للعميل"));
        // Reverses Sale.Credit: the debit goes to Revenue.SalesReturns, not Revenue.Sales, and
        // Tax.Output is debited back.
        rules.Define("SaleReturn.Credit",
            new PostingLineRule("Revenue.SalesReturns", Side.Debit, "Net", "مردودات مبيعات"),
            new PostingLineRule("Tax.Output", Side.Debit, "Tax", "رد ضريبة مخرجات"),
            new PostingLineRule("AR.Trade", Side.Credit, "Gross", "تخفيض ذمة العميل"));
        // Reverses Sale.COGS, so a costed return pairs this event with one of the two SaleReturn
        // revenue events.
        rules.Define("SaleReturn.Cost",
            new PostingLineRule("Inventory.Books", Side.Debit, "Cost", "مرتجع إلى المخزن"),
            new PostingLineRule("COGS", Side.Credit, "Cost", "عكس تكلفة المبيعات"));

        // ─── المشتريات (الكتب والخامات) ───────────────────────────────
        rules.Define("Purchase.Books.Cash",
            new PostingLineRule("Inventory.Books", Side.Debit, "Net", "شراء كتب بالمخزن"),
            new PostingLineRule("Tax.Input", Side.Debit, "Tax", "ضريبة مدخلات"),
            new PostingLineRule("Cash", Side.Credit, "Gross", "دفع نقدي للمورد"));
        // The four purchase rules differ only in inventory account (Books or Materials) and credit
        // side (Cash or AP.Trade); each needs Gross equal to Net plus Tax.
        rules.Define("Purchase.Books.Credit",
            new PostingLineRule("Inventory.Books", Side.Debit, "Net", "شراء كتب بالمخزن"),
            new PostingLineRule("Tax.Input", Side.Debit, "Tax", "ضريبة مدخلات"),
            new PostingLineRule("AP.Trade", Side.Credit, "Gross", "مستحق للمورد"));
        // Same shape as the books purchase, with Inventory.Materials as the debit.
        rules.Define("Purchase.Materials.Cash",
            new PostingLineRule("Inventory.Materials", Side.Debit, "Net", "شراء خامات بالمخزن"),
            new PostingLineRule("Tax.Input", Side.Debit, "Tax", "ضريبة مدخلات"),
            new PostingLineRule("Cash", Side.Credit, "Gross", "دفع نقدي للمورد"));
        // Credit variant of the materials purchase, leaving the Gross amount owed on AP.Trade.
        rules.Define("Purchase.Materials.Credit",
            new PostingLineRule("Inventory.Materials", Side.Debit, "Net", "شراء خامات بالمخزن"),
            new PostingLineRule("Tax.Input", Side.Debit, "Tax", "ضريبة مدخلات"),
            new PostingLineRule("AP.Trade", Side.Credit, "Gross", "مستحق للمورد"));

        // ─── مرتجع المشتريات ──────────────────────────────────────────
        rules.Define("PurchaseReturn.Books.Cash",
            new PostingLineRule("Cash", Side.Debit, "Gross", "استرداد نقدي من المورد"),
            new PostingLineRule("Inventory.Books", Side.Credit, "Net", "خروج المرتجع من المخزن"),
            new PostingLineRule("Tax.Input", Side.Credit, "Tax", "عكس ضريبة المدخلات"));
        // Each purchase return swaps every side of its matching purchase rule, keeping the same
        // keys.
        rules.Define("PurchaseReturn.Books.Credit",
            new PostingLineRule("AP.Trade", Side.Debit, "Gross", "تخفيض ذمة المورد"),
            new PostingLineRule("Inventory.Books", Side.Credit, "Net", "خروج المرتجع من المخزن"),
            new PostingLineRule("Tax.Input", Side.Credit, "Tax", "عكس ضريبة المدخلات"));
        // Cash refund from the supplier for returned materials, reversing Purchase.Materials.Cash.
        rules.Define("PurchaseReturn.Materials.Cash",
            new PostingLineRule("Cash", Side.Debit, "Gross", "استرداد نقدي من المورد"),
            new PostingLineRule("Inventory.Materials", Side.Credit, "Net", "خروج المرتجع من المخزن"),
            new PostingLineRule("Tax.Input", Side.Credit, "Tax", "عكس ضريبة المدخلات"));
        // Reduces the supplier balance for returned materials, reversing
        // Purchase.Materials.Credit.
        rules.Define("PurchaseReturn.Materials.Credit",
            new PostingLineRule("AP.Trade", Side.Debit, "Gross", "تخفيض ذمة المورد"),
            new PostingLineRule("Inventory.Materials", Side.Credit, "Net", "خروج المرتجع من المخزن"),
            new PostingLineRule("Tax.Input", Side.Credit, "Tax", "عكس ضريبة المدخلات"));

        // ─── نقطة البيع ────────────────────────────────────────────────
        rules.Define("Pos.Sale",
            new PostingLineRule("Cash", Side.Debit, "Cash.Part", "نقدية نقطة البيع"),
            new PostingLineRule("Bank", Side.Debit, "Card.Part", "تحصيل بطاقات نقطة البيع"),
            new PostingLineRule("Revenue.Sales", Side.Credit, "Net", "إيراد مبيعات"),
            new PostingLineRule("Tax.Output", Side.Credit, "Tax", "ضريبة مخرجات"));
        // Shortage and Surplus each form their own balanced pair against Cash.Difference. Pos.Sale
        // above balances only when Cash.Part plus Card.Part equals Net plus Tax. For example, Net
        // 100 and Tax 15 can be paid as 50 cash and 65 card.
        rules.Define("Pos.DrawerDifference",
            new PostingLineRule("Cash.Difference", Side.Debit, "Shortage", "عجز الصندوق"),
            new PostingLineRule("Cash", Side.Credit, "Shortage", "عجز درج نقطة البيع"),
            new PostingLineRule("Cash", Side.Debit, "Surplus", "زيادة درج نقطة البيع"),
            new PostingLineRule("Cash.Difference", Side.Credit, "Surplus", "زيادة الصندوق"));

        // Rules are looked up by the event type strings that callers pass to AccountingEvent, so
        // renaming a key here affects every caller that posts that event.
        return rules;
    }
}
