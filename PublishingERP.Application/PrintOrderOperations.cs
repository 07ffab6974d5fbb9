using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>بيانات أمر طباعة: التاريخ والمطبعة والطبعة والعدد وتكلفة النسخة المتوقعة والمواصفات وتاريخ التسليم.</summary>
/// <param name="Specification">مواصفات الطباعة: الورق والقطع والتغليف.</param>
/// <param name="DueDate">تاريخ التسليم، ولا يكون قبل تاريخ الأمر.</param>
/// <param name="PrinterCode">رمز المطبعة.</param>
/// <param name="EditionId">معرّف الطبعة التي تُطبع.</param>
public sealed record PrintOrder(DateOnly Date, string PrinterCode, string EditionId,
    decimal Quantity, decimal ExpectedUnitCost, string? Specification = null, DateOnly? DueDate = null);

/// <summary>سطر من سجل أوامر الطباعة مع ما وصل منها في مستندات استلام مرحّلة وما بقي والعمل المتأخر.</summary>
public sealed record PrintOrderRow(string DocumentId, string Number, DateOnly Date, string PrinterCode,
    string EditionId, decimal Quantity, decimal ExpectedUnitCost, decimal ExpectedCost,
    decimal Received, DateOnly? DueDate, string Specification)
{
    /// <summary>
    /// Negative when more copies arrived than were ordered; IsOver flags that case.
    /// </summary>
    public decimal Remaining => Quantity - Received;
    public bool IsComplete => Received >= Quantity;
    public bool IsOver => Received > Quantity;

    /// <summary>أمر مفتوح تجاوز تاريخ تسليمه في اليوم المعطى (يُقارن التاريخ دون وقت).</summary>
    public bool IsLateOn(DateOnly today) => !IsComplete && DueDate is { } due && today > due;
}

/// <summary>عمليات أوامر الطباعة: إصدارها واسترجاعها وسجلها.</summary>
/// <remarks>
/// أمر الطباعة مستند من النوع PRO يحمل العدد والتكلفة المتوقعة والمطبعة والطبعة؛ وتُنسب إليه
/// سندات الاستلام (GRN) المرحّلة التي تذكره في مراجعها، فيظهر في السجل ما وصل منه وما بقي
/// وما تأخر.
/// </remarks>
public sealed class PrintOrderOperations
{
    /// <summary>نوع مستند أمر الطباعة في مسار المستندات.</summary>
    public const string OrderType = "PRO";

    private readonly DocumentService _documents;
    private readonly PublishingCatalog? _catalog;
    private readonly PartyRegistry _parties;
    private readonly UnitOfWork _transaction;
    private readonly Currency _currency;
    private readonly string _companyId;
    private readonly string _branchId;

    public PrintOrderOperations(DocumentService documents, PublishingCatalog? catalog,
        PartyRegistry parties, UnitOfWork transaction, Currency baseCurrency,
        string companyId, string branchId)
    {
        _documents = documents;
        _catalog = catalog;
        _parties = parties;
        _transaction = transaction;
        _currency = baseCurrency;
        _companyId = companyId;
        _branchId = branchId;
    }

    public MasterDataService? MasterData { get; init; }

    /// <summary>
    /// ادخال أمر طباعة: المطبعة والطبعة والعدد والتكلفة؛ مستند PRO معتمدًا ومرقّمًا ومرحَّلًا.
    /// </summary>
    public Document OrderPrinting(PrintOrder order)
    {
        // All checks, edition resolution and posting run in one unit of work, so a failure after a
        // new printing is opened leaves nothing half done.
        return _transaction.Run("OrderPrinting", () =>
        {
            var printer = _parties.Find((order.PrinterCode ?? "").Trim())
                ?? throw new DomainException("مطبعة غير معرّفة: " + order.PrinterCode);
            // A party found by code may hold other roles; only the printer role may receive print
            // orders.
            if (!printer.Roles.HasFlag(PartyRoles.Printer))
                throw new DomainException("الطرف " + printer.Code + " ليس بدور مطبعة.");
            if (!printer.IsActive) throw new DomainException("المطبعة " + printer.Code
                + " موقوفة؛ لا يُرسل إليها أمر جديد.");
            if (order.Quantity <= 0m) throw new DomainException("عدد النسخ المطلوب موجب.");
            if (order.ExpectedUnitCost < 0m) throw new DomainException("التكلفة المتوقعة للنسخة لا تكون سالبة.");
            if (order.DueDate is { } due && due < order.Date)
                throw new DomainException("تاريخ التسليم قبل تاريخ الأمر.");

            // معرّف الكتاب يُحال إلى طبعة لم تُستلم ولم يصدر لها أمر، أو إلى طبعة جديدة.
            var edition = Printings.Resolve(order.EditionId, _catalog, _documents, MasterData,
                (int)Math.Ceiling(order.Quantity), forNewOrder: true);

            var document = _documents.Create(OrderType, order.Date, _companyId, _branchId,
                _currency, printer.Code, order.DueDate, edition.Id, order.Specification);
            // An order carries exactly one line, with no discount or tax, since the register reads
            // only the first line.
            document.AddLine(new DocumentLine(edition.StockItemId, order.Quantity,
                order.ExpectedUnitCost, 0m, 0m, TaxCategory.Exempt));
            // Approval comes before numbering and posting; only posted orders count in the
            // register and in Get.
            _documents.Approve(document);
            _documents.AssignNumber(document);
            _documents.Post(document);
            return document;
        });
    }

    /// <summary>سندات الاستلام المرحّلة التي تذكر هذا الأمر في مراجعها.</summary>
    public IEnumerable<Document> ReceiptsOf(string orderId) => _documents.All
        .Where(d => d.Type.Code == "GRN" && d.Status == DocumentStatus.Posted
            && d.References.Contains(orderId, StringComparer.Ordinal));

    /// <summary>أمر الطباعة المرحّل المطلوب.</summary>
    public Document Get(string orderId)
    {
        var order = _documents.Find(orderId)
            ?? throw new DomainException("أمر طباعة غير معرّف: " + orderId);
        return order.Type.Code == OrderType && order.Status == DocumentStatus.Posted
            ? order
            : throw new DomainException("المستند " + (order.Number ?? order.Id) + " ليس أمر طباعة معتمدًا.");
    }

    /// <summary>سجل أوامر الطباعة: كل أمر بما وصل منه وما بقي؛ لعرض العمل لدى المطابع.</summary>
    public IReadOnlyList<PrintOrderRow> Orders()
    {
        // Orders are sorted by their number text, newest first only while numbers share one length
        // and format.
        return _documents.All
            .Where(d => d.Type.Code == OrderType && d.Status == DocumentStatus.Posted)
            .OrderByDescending(d => d.Number, StringComparer.Ordinal)
            .Select(d =>
            {
                // A posted order always has the line added in OrderPrinting.
                var line = d.Lines[0];
                return new PrintOrderRow(d.Id, d.Number ?? "", d.Date, d.PartnerId ?? "",
                    d.EditionId ?? "", line.Quantity, line.UnitPrice,
                    _currency.Round(line.Quantity * line.UnitPrice),
                    ReceiptsOf(d.Id).SelectMany(r => r.Lines).Where(l => l.ItemId == line.ItemId).Sum(l => l.Quantity),
                    d.ValidUntil, d.Notes ?? "");
            })
            .ToList();
    }
}
