namespace PublishingERP.Application;

using PublishingERP.Domain;

/// <summary>
/// أمر الشراء المدخل: التاريخ والمورد والسطور والملاحظات وتاريخ التوريد.
/// </summary>
public sealed record PurchaseOrder(
    DateOnly Date, string SupplierCode, IReadOnlyList<PurchaseOrderLine> Lines,
    string? Notes = null, DateOnly? DueDate = null);

/// <summary>سطر أمر شراء في السجل مع ما استُلِم منه.</summary>
public sealed record PurchaseOrderRow(
    string DocumentId, string Number, DateOnly Date, string SupplierCode, int Items,
    decimal Quantity, decimal ExpectedCost, decimal Received,
    DateOnly? DueDate, string Notes)
{
    /// <summary>المتبقي تسليمه؛ يكون سالبًا لو زاد الاستلام على الطلب.</summary>
    public decimal Remaining => Quantity - Received;

    /// <summary>اكتمل التسليم.</summary>
    public bool IsComplete => Received >= Quantity;

    /// <summary>زاد الاستلام على المطلوب؛ الفاتورة لا تُعترض وإنما تُكشف.</summary>
    public bool IsOver => Received > Quantity;

    /// <summary>لم يكتمل والتوريد المشروط قد فات.</summary>
    public bool IsLateOn(DateOnly today) =>
        !IsComplete && DueDate is { } due && today > due;
}

/// <summary>
/// أوامر الشراء من بين المستندات العامة، بنوع المستند <see cref="OrderType"/>.
/// </summary>
public sealed class PurchaseOrderOperations(DocumentService documents,
    InventoryEngine inventory, PartyRegistry parties, UnitOfWork transaction,
    Currency baseCurrency, string companyId, string branchId)
{
    /// <summary>رمز نوع أمر الشراء.</summary>
    public const string OrderType = "POR";
    readonly DocumentService _documents = documents;
    readonly InventoryEngine _inventory = inventory;
    readonly PartyRegistry _parties = parties;
    readonly UnitOfWork _transaction = transaction;
    readonly Currency _currency = baseCurrency;
    readonly string _companyId = companyId;
    readonly string _branchId = branchId;

    /// <summary>يرحّل أمر شراء إلى طلب مورد: يُعتمد ويأخذ رقمه ثم يُرحّل.</summary>
    public Document OrderPurchase(PurchaseOrder order) => _transaction.Run(
        "OrderPurchase", () =>
        {
            // A null supplier code becomes an empty string and surrounding spaces are trimmed, so
            // a blank code fails as an unknown supplier.
            Party supplier = _parties.Find((order.SupplierCode ?? "").Trim())
                ?? throw new DomainException("مورد غير معرّف: " + order.SupplierCode);
            // A party that exists but lacks the supplier role is rejected separately from an
            // unknown one.
            if (!supplier.Roles.HasFlag(PartyRoles.Supplier))
                throw new DomainException("الطرف " + supplier.Code + " ليس بدور مورد.");
            if (!supplier.IsActive)
                throw new DomainException("المورد " + supplier.Code + " موقوف؛ لا يُرسل إليه أمر جديد.");
            if (order.Lines.Count == 0) throw new DomainException("أمر الشراء بلا سطور.");
            // A due date on the same day as the order is allowed; only an earlier one is rejected.
            if (order.DueDate is { } due && due < order.Date)
                throw new DomainException("تاريخ التوريد قبل تاريخ الأمر.");

            // The document is created before the lines are checked, so a bad line throws inside
            // the Run call after creation. The due date goes into the slot that Orders later reads
            // back as ValidUntil.
            var document = _documents.Create(OrderType, order.Date,
                _companyId, _branchId, _currency, supplier.Code,
                order.DueDate, null, order.Notes, null, 0m);
            for (int i = 0; i < order.Lines.Count; i++)
            {
                var line = order.Lines[i];
                // Line numbers in messages start at 1 to match how users count lines.
                int no = i + 1;
                StockItem item = _inventory.FindItem(line.ItemId ?? "")
                    ?? throw new DomainException($"السطر {no}: صنف غير معرّف: {line.ItemId}");
                if (!item.IsActive)
                    throw new DomainException($"السطر {no}: الصنف {item.Id} موقوف.");
                // A zero quantity is rejected, not only a negative one. This keeps the average
                // price in Remaining from dividing by zero.
                if (line.Quantity <= 0)
                    throw new DomainException($"السطر {no}: الكمية موجبة.");
                // A zero expected cost is allowed, for example for free copies.
                if (line.ExpectedUnitCost < 0)
                    throw new DomainException($"السطر {no}: السعر المتوقع لا يكون سالبًا.");
                document.AddLine(new DocumentLine(item.Id, line.Quantity,
                    line.ExpectedUnitCost, 0m, 0m, TaxCategory.Exempt));
            }
            // Approval comes first because Get, InvoicesOf and Orders only see approved documents.
            // The number is assigned after approval, so only an approved order takes one.
            _documents.Approve(document);
            _documents.AssignNumber(document);
            _documents.Post(document);
            return document;
        });

    /// <summary>فواتير الشراء المعتمدة التي تشير إلى أمر الشراء.</summary>
    public IEnumerable<Document> InvoicesOf(string orderId) => _documents.All.Where(d =>
        d.Type.Code == "PURI" && d.Status is DocumentStatus.Approved or DocumentStatus.Posted &&
        d.References.Contains(orderId, StringComparer.Ordinal));

    /// <summary>أمر الشراء بعينه، معتمدًا.</summary>
    public Document Get(string orderId)
    {
        Document order = _documents.Find(orderId)
            ?? throw new DomainException("أمر شراء غير معرّف: " + orderId);
        // The message uses the document Id when the document has no number.
        if (order.Type.Code != OrderType || order.Status is not (DocumentStatus.Approved or DocumentStatus.Posted))
            throw new DomainException("المستند " + (order.Number ?? order.Id) +
                " ليس أمر شراء معتمدًا.");
        return order;
    }

    /// <summary>
    /// المتبقي من كل صنف في أمر شراء: المطلوب والمستلم، ومتوسط سعره المتوقع في الأمر.
    /// الاستلام يُجمع من فواتير الشراء المعتمدة المشيرة إلى الأمر.
    /// </summary>
    public IReadOnlyList<(string ItemId, decimal Ordered, decimal Received, decimal UnitPrice)>
        Remaining(Document order)
    {
        // Received quantities are grouped case-insensitively, like the order lines below. Invoice
        // lines for items that are not on the order are dropped from the result.
        var received = InvoicesOf(order.Id).SelectMany(d => d.Lines)
            .GroupBy(l => l.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity),
                StringComparer.OrdinalIgnoreCase);
        // The unit price is the quantity-weighted average of the order's lines for that item: 10
        // at 5 and 30 at 7 give (50 + 210) / 40 = 6.5. The divisor cannot be zero for orders made
        // by OrderPurchase, because every line there has a positive quantity.
        return order.Lines.GroupBy(l => l.ItemId, StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, g.Sum(l => l.Quantity),
                received.GetValueOrDefault(g.Key),
                g.Sum(l => l.Quantity * l.UnitPrice) / g.Sum(l => l.Quantity)))
            .ToList();
    }

    /// <summary>أوامر الشراء المعتمدة بسجل مقروء، الأحدث رقمًا في الأعلى.</summary>
    public IReadOnlyList<PurchaseOrderRow> Orders() =>
        _documents.All.Where(d => d.Type.Code == OrderType &&
                d.Status is DocumentStatus.Approved or DocumentStatus.Posted)
            .OrderByDescending(d => d.Number, StringComparer.Ordinal)
            .Select(d => new PurchaseOrderRow(d.Id, d.Number ?? "", d.Date, d.PartnerId ?? "",
                d.Lines.Select(l => l.ItemId).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                d.Lines.Sum(l => l.Quantity),
                _currency.Round(d.Lines.Sum(l => l.Quantity * l.UnitPrice)),
                InvoicesOf(d.Id).SelectMany(x => x.Lines).Sum(l => l.Quantity),
                d.ValidUntil, d.Notes ?? ""))
            .ToList();
}
