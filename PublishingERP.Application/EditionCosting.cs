using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// تقرير تكلفة النسخة: تكاليف ما قبل النشر من فواتير مزودي الخدمة، وتكلفة الطبع
/// والتكلفة المرسملة من أذون الاستلام، مع رصيد بند المخزون الحالي.
/// </summary>
public sealed record EditionCostReport(
    string EditionId,
    IReadOnlyList<EditionCostRow> PrePublication,
    decimal PrePublicationTotal,
    decimal Capitalized,
    IReadOnlyList<EditionCostRow> Receipts,
    decimal PrintCost,
    decimal ReceivedQuantity,
    decimal InventoryQuantity,
    decimal InventoryValue,
    decimal AverageCost)
{
    /// <summary>
    /// Pre-publication cost not yet carried into receipts; negative when receipts capitalized more
    /// than the invoices total.
    /// </summary>
    public decimal Uncapitalized => PrePublicationTotal - Capitalized;

    /// <summary>
    /// تكلفة الطبع والتكلفة المرسملة لكل وحدة استُلمت.
    /// </summary>
    public decimal UnitCost => ReceivedQuantity == 0 ? 0 : decimal.Round((PrintCost + Capitalized) / ReceivedQuantity, 10, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Management view spreads the whole pre-publication total rather than only the capitalized
    /// part, e.g. print 900 + pre-publication 300 over 600 units gives 2.
    /// </summary>
    public decimal ManagementUnitCost => ReceivedQuantity == 0 ? 0 : decimal.Round((PrintCost + PrePublicationTotal) / ReceivedQuantity, 6, MidpointRounding.AwayFromZero);
}

public sealed record EditionCostRow(string DocumentId, string Number, DateOnly Date, string TypeCode, string Description, decimal Amount);

/// <summary>يقرأ سجل المستندات ويحسب تكلفة النسخة منه، فالتقرير لا يحتفظ بأرقام منفصلة.</summary>
public sealed class EditionCostQueries
{
    /// <summary>فاتورة مزود الخدمة.</summary>
    public const string ServiceInvoiceType = "SRVINV";
    /// <summary>أذن الاستلام.</summary>
    public const string ReceiptType = "GRN";
    /// <summary>فاتورة المطبعة، التي تقابل إذن الاستلام فتصفّر التزامه.</summary>
    public const string PrinterInvoiceType = "PINV";
    private readonly DocumentService _documents;
    private readonly Ledger _ledger;
    private readonly AccountMapping _mapping;
    private readonly InventoryEngine _inventory;

    public EditionCostQueries(DocumentService documents, Ledger ledger, AccountMapping mapping, InventoryEngine inventory)
    {
        _documents = documents;
        _ledger = ledger;
        _mapping = mapping;
        _inventory = inventory;
    }

    private IEnumerable<Document> PostedOf(string editionId, string typeCode) =>
        _documents.All.Where(d => d.Type.Code == typeCode && d.Status == DocumentStatus.Posted
            && string.Equals(d.EditionId, editionId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(d => d.Number, StringComparer.Ordinal);

    private decimal AmountOf(Document doc, string role, Side side)
    {
        // A draft without a journal entry, or a role with no mapped account, contributes zero
        // instead of failing.
        if (doc.JournalEntryNumber is not { } entry || !_mapping.IsMapped(role)) return 0;
        string code = _mapping.Resolve(role);
        return _ledger.Get(entry).Lines
            .Where(l => l.Side == side && string.Equals(l.AccountCode, code, StringComparison.OrdinalIgnoreCase))
            .Sum(l => l.Amount.Amount);
    }

    /// <summary>
    /// أذون الاستلام التي لم تقابلها فاتورة مطبعة بعد.
    /// </summary>
    public IReadOnlyList<Document> ReceiptsAwaitingInvoice()
    {
        // Any reference on a posted printer invoice counts as covering a receipt, matched by id
        // ignoring case.
        var invoiced = _documents.All
            .Where(d => d.Type.Code == PrinterInvoiceType && d.Status == DocumentStatus.Posted)
            .SelectMany(d => d.References)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return _documents.All.Where(d => d.Type.Code == ReceiptType && d.Status == DocumentStatus.Posted
            && !invoiced.Contains(d.Id)).OrderBy(d => d.Number, StringComparer.Ordinal).ToList();
    }

    /// <summary>تكلفة الطبع كما أُثبتت على حساب البضاعة المستلمة غير المفوترة.</summary>
    public decimal PrintCostOf(Document receipt) => AmountOf(receipt, "GRNI", Side.Credit);

    /// <summary>
    /// يجمع تكاليف ما قبل النشر وأذون الاستلام للنسخة، ويضيف كمية بند المخزون وقيمته
    /// ومتوسط تكلفته الحالية.
    /// </summary>
    public EditionCostReport Report(string editionId, string stockItemId)
    {
        // Service invoice rows take the first line's item as description, falling back to the type
        // name when there are no lines.
        var pre = PostedOf(editionId, ServiceInvoiceType)
            .Select(d => new EditionCostRow(d.Id, d.Number ?? "", d.Date, d.Type.Code, d.Lines.FirstOrDefault()?.ItemId ?? d.Type.Name, d.Net))
            .ToList();
        var receipts = PostedOf(editionId, ReceiptType).ToList();
        // Row amounts are line nets in the receipt currency, while the print cost total comes from
        // the posted journal debit.
        var receiptRows = receipts.Select(d => new EditionCostRow(d.Id, d.Number ?? "", d.Date, d.Type.Code, d.Type.Name, d.Lines.Sum(l => l.Net(d.Currency)))).ToList();

        // Received quantity sums every receipt line, so mixed items on one receipt all count
        // toward the unit cost divisor.
        return new EditionCostReport(
            editionId, pre, pre.Sum(r => r.Amount),
            receipts.Sum(d => AmountOf(d, "PrePublication.Target", Side.Credit)),
            receiptRows,
            receipts.Sum(PrintCostOf),
            receipts.SelectMany(d => d.Lines).Sum(l => l.Quantity),
            _inventory.QuantityOnHand(stockItemId), _inventory.InventoryValue(stockItemId), _inventory.AverageCost(stockItemId));
    }
}
