using System.Globalization;
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// عمليات المخزن: <b>المعارض، والنقل بين المخازن، واستلام الأوامر بالعدّ،
/// وطلبات الهالك، وفحص المرتجع، والصرف</b>.
///
/// **النقل.** يخصم من المصدر إلى موقع «في الطريق» — حجز نظامي لا مورد —
/// ثم يُستلم في الوجهة بإذن لاحق يشير إلى الشحنة.
///
/// **الفحص.** المرتجع يُفحص كله بإذن واحد يفصل السليم عن التالف، والتالف
/// يُنقل إلى موقع التالف النظامي.
///
/// **الصرف.** فاتورة البيع الآجلة وتسليم الأمانة المرحَّلان يتحولان إلى مهام صرف:
/// تُجهَّز بإذن صرف معتمَد يطابق المستند كاملًا، ثم يُرحَّل بالتسليم أو يُلغى.
/// </summary>
public sealed class WarehouseOperations
{
    /// <summary>نوع وثيقة المعرض.</summary>
    public const string FairType = "FAIR";
    public const string FairLocationPrefix = "FAIR-";
    private const string FairCloseMark = "fair=close";
    public const int MaxFairName = 80;

    /// <summary>طلب هالك: وثيقة معتمَدة تنتظر مَن يقرّها أو يرفضها.</summary>
    public const string WriteOffRequestType = "WOR";

    /// <summary>محضر عدّ الاستلام: ما عُدّ من الأمر مقابل ما بقي منه.</summary>
    public const string CountType = "RCN";

    /// <summary>أمر الطباعة، ويُستلم بمحضر استلام الطباعة.</summary>
    public const string PrintOrderType = "PRO";
    public const string PurchaseOrderType = "POR";
    public const string PrintReceiptType = "GRN";
    public const string PurchaseInvoiceType = "PURI";

    /// <summary>حدّ الملاحظة بالحروف.</summary>
    public const int MaxNoteLength = 300;

    /// <summary>موقع «في الطريق»: حجز نظامي تقيم فيه الشحنة حتى تُستلم.</summary>
    public const string TransitLocationId = "WH-TRANSIT";

    /// <summary>موقع التالف: حجز نظامي يُنقل إليه ما فُحص تالفًا من المرتجع.</summary>
    public const string DamagedLocationId = "WH-DAMAGED";

    /// <summary>إذن التحويل: الشحن والاستلام وإقفال المعرض.</summary>
    public const string TransferType = "TRN";
    public const string InspectionType = "RIN";
    public const string SaleReturnType = "SRET";
    public const string ConsignmentReturnType = "CRET";

    /// <summary>علامة الشحنة في ملاحظة إذن التحويل: بها وحدها يُعرف الإذن شحنةً في الطريق.</summary>
    private const string DispatchMark = "transit=dispatch";

    /// <summary>أقصى عبوة كرتونة بالنسخ.</summary>
    public const int MaxCarton = 100000;

    /// <summary>إذن صرف المهمة.</summary>
    public const string IssueType = "ISS";
    public const string SaleInvoiceType = "SINV";
    public const string ConsignmentDeliveryType = "CDLV";

    private readonly InventoryEngine _inventory;
    private readonly UnitOfWork _transaction;
    private readonly DocumentService? _documents;
    private readonly Ledger? _ledger;
    private readonly IReadOnlySet<string> _partyAccounts;
    private readonly Currency? _currency;
    private readonly string _companyId;
    private readonly string _branchId;

    /// <summary>المعارض المرحَّلة، الأحدث أولًا.</summary>
    public IReadOnlyList<Document> Fairs() => Documents.All
        .Where(d => d.Type.Code == FairType && d.Status == DocumentStatus.Posted)
        .OrderByDescending(d => d.Date).ThenByDescending(d => d.Number, StringComparer.Ordinal).ToList();

    /// <summary>إذن إقفال المعرض، إن كان.</summary>
    public Document? FairClosing(Document fair) => Documents.All.FirstOrDefault(d =>
        d.Type.Code == TransferType && d.Status == DocumentStatus.Posted
        && (d.Notes ?? "").Split('\n').Contains(FairCloseMark, StringComparer.Ordinal)
        && d.References.Contains(fair.Id, StringComparer.Ordinal));

    /// <summary>مفتوح = لم يُقفَل بإذن.</summary>
    public bool IsOpen(Document fair) => FairClosing(fair) is null;

    /// <summary>
    /// فتح معرض: <b>موقع جديد ووثيقة فيه</b> في معاملة واحدة، مع تزويده الأول
    /// من مخزن المصدر. لكل معرض موقعه.
    /// </summary>
    public Document OpenFair(string name, DateOnly start, DateOnly? end, string fromLocationId,
                             IReadOnlyList<TransferLine> lines) =>
        _transaction.Run("OpenFair", () =>
        {
            var clean = (name ?? "").Trim();
            if (clean.Length == 0) throw new DomainException("اسم المعرض مطلوب.");
            if (clean.Length > MaxFairName) throw new DomainException($"اسم المعرض حتى {MaxFairName} حرف.");
            if (end is { } e && e < start) throw new DomainException("تاريخ نهاية المعرض قبل بدايته.");
            var from = OwnWarehouse(fromLocationId, "المصدر");
            _transaction.AuthorizeLocation("OpenFair", from.Id);
            if (lines.Count == 0) throw new DomainException(
                "المعرض يُفتح بتزويده الأول؛ أضف أصنافه.");
            // Checked after the line count so an empty request fails on its own message before
            // master data is needed.
            var masterData = MasterData ?? throw new DomainException("إنشاء موقع النواة يحتاج بطاقات الدار.");
            int n = 1;
            while (_inventory.FindLocation($"{FairLocationPrefix}{n:000}") is not null) n++;
            var location = masterData.SaveLocation(new StockLocation($"{FairLocationPrefix}{n:000}", clean,
                LocationKind.Own, null, null));
            // The document's location id is the new location, which is how the fair later reads back
            // its LocationId.
            var document = Documents.Create(FairType, start, _companyId, _branchId,
                _currency ?? _inventory.ValuationCurrency, notes: clean,
                validUntil: end, locationId: location.Id);
            for (int i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                int row = i + 1;
                var item = _inventory.FindItem(l.ItemId ?? "")
                           ?? throw new DomainException($"السطر {row}: صنف غير معرّف: {l.ItemId}");
                if (l.Quantity <= 0) throw new DomainException($"السطر {row}: الكمية موجبة.");
                decimal onHand = _inventory.QuantityAt(item.Id, from.Id);
                if (l.Quantity > onHand) throw new DomainException(
                    $"السطر {row}: رصيد {item.Name} في {from.Name} هو {onHand} والمطلوب {l.Quantity}.");
                document.AddLine(new DocumentLine(item.Id, l.Quantity, 0m, TaxCategory: TaxCategory.Standard));
            }
            // Approve and number before the stock moves, so each move's label can carry the
            // document number.
            Documents.Approve(document);
            Documents.AssignNumber(document);
            foreach (var l in document.Lines)
                _inventory.Transfer(start, l.ItemId, from.Id, location.Id, l.Quantity,
                    "Document", document.Id, $"تزويد المعرض {document.Number}");
            Documents.Post(document);
            return document;
        });

    /// <summary>
    /// مطابقة المعرض لكل صنف جرى في موقعه: ما دخل، وصافي المبيع بعد المرتجع،
    /// وما أُعيد بالتحويل، والفرق غير المفسَّر، والرصيد الباقي — من حركات الموقع وحدها.
    /// </summary>
    public IReadOnlyList<FairMatchLine> FairMatch(Document fair)
    {
        // A fair with no location matches against the empty id, so only moves with an empty
        // location would be grouped.
        string location = fair.LocationId ?? "";
        var docs = Documents.All.ToDictionary(d => d.Id, StringComparer.Ordinal);
        // Moves not raised by a known document get no type and fall into no bucket, so they show
        // up only in on-hand and the difference.
        string? TypeOf(StockMove m) => m.SourceType == "Document" && docs.TryGetValue(m.SourceId, out var d)
            ? d.Type.Code : null;
        return _inventory.Moves
            .Where(m => string.Equals(m.LocationId, location, StringComparison.OrdinalIgnoreCase))
            .GroupBy(m => m.ItemId, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Receipts count only transfer and fair documents; a sale return adds back into
                // the sold figure below instead of into received.
                decimal received = g.Where(m => m.QuantityIn > 0 && TypeOf(m) is TransferType or FairType)
                    .Sum(m => m.QuantityIn);
                // Sold is net of sale returns. Example: 40 out on invoices and 3 back on a sale
                // return gives 37.
                decimal sold = g.Where(m => m.QuantityOut > 0 && TypeOf(m) is SaleInvoiceType or "POSI")
                                   .Sum(m => m.QuantityOut)
                               - g.Where(m => m.QuantityIn > 0 && TypeOf(m) == SaleReturnType)
                                   .Sum(m => m.QuantityIn);
                // Every transfer-out from the fair location counts as returned to the owner,
                // including the closing transfer.
                decimal backToOwner = g.Where(m => m.QuantityOut > 0 && TypeOf(m) == TransferType)
                    .Sum(m => m.QuantityOut);
                // On-hand is the net of every move at the fair location, so the unexplained
                // difference is whatever the typed buckets do not cover. Example: received 100,
                // sold 60, returned to owner 10, on hand 25 gives a difference of 5.
                decimal onHand = g.Sum(m => m.QuantityIn - m.QuantityOut);
                return new FairMatchLine(g.First().ItemId, received, sold, backToOwner,
                    received - sold - backToOwner - onHand, onHand);
            })
            .OrderBy(l => l.ItemId, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// إقفال المعرض: ما بقي في موقعه يعود إلى مخزن الدار بإذن تحويل واحد
    /// يحمل علامة الإقفال ويشير إلى المعرض. الرصيد السالب يُسوّى بالجرد أولًا.
    /// </summary>
    public Document CloseFair(string fairId, string returnToId, DateOnly date) =>
        _transaction.Run("CloseFair", () =>
        {
            var fair = Documents.Find((fairId ?? "").Trim())
                       ?? throw new DomainException("مستند غير معرّف: " + fairId);
            if (fair.Type.Code != FairType || fair.Status != DocumentStatus.Posted)
                throw new DomainException($"المستند {fair.Number ?? fair.Id} ليس معرضًا.");
            if (FairClosing(fair) is { } closed)
                throw new DomainException($"المعرض {fair.Number} أُقفل من قبل بالإذن {closed.Number}.");
            string location = fair.LocationId
                ?? throw new DomainException($"المعرض {fair.Number} بلا مخزن.");
            var returnTo = OwnWarehouse(returnToId, "الردّ");
            if (string.Equals(returnTo.Id, location, StringComparison.OrdinalIgnoreCase))
                throw new DomainException("مخزن الردّ هو مخزن المعرض نفسه.");
            _transaction.AuthorizeLocation("CloseFair", returnTo.Id);
            if (date < fair.Date) throw new DomainException(
                $"تاريخ الإقفال قبل بداية المعرض {fair.Number}.");
            var doc = Documents.Create(TransferType, date, _companyId, _branchId,
                _currency ?? fair.Currency, notes: FairCloseMark, locationId: returnTo.Id);
            // Balances are taken for every item that ever moved here, so items sold out still
            // appear with a zero quantity.
            var stock = _inventory.Moves
                .Where(m => string.Equals(m.LocationId, location, StringComparison.OrdinalIgnoreCase))
                .Select(m => m.ItemId).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(id => (ItemId: id, Qty: _inventory.QuantityAt(id, location)))
                .ToList();
            // The tuple default has a null ItemId, which is how "no negative balance" is detected.
            var negative = stock.FirstOrDefault(b => b.Qty < 0);
            if (negative.ItemId is not null) throw new DomainException(
                $"رصيد {negative.ItemId} في المعرض سالب؛ يُسوّى بالجرد قبل الإقفال.");
            // Zero-quantity items still get a line on the closing document, but only positive
            // lines move stock below.
            foreach (var (item, qty) in stock)
                doc.AddLine(new DocumentLine(item, qty, 0m, TaxCategory: TaxCategory.Standard));
            // The reference to the fair together with the close mark in the notes is what
            // FairClosing looks for; without either, the fair stays open.
            doc.ReferenceTo(fair.Id);
            Documents.Approve(doc);
            Documents.AssignNumber(doc);
            foreach (var l in doc.Lines.Where(l => l.Quantity > 0))
                _inventory.Transfer(date, l.ItemId, location, returnTo.Id, l.Quantity,
                    "Document", doc.Id, $"إقفال المعرض {fair.Number} ({doc.Number})");
            Documents.Post(doc);
            return doc;
        });

    /// <summary>طلبات الهالك المنتظرة، قديمها أولا.</summary>
    /// <param name="locationId">قصر الطلبات على موقع واحد — <b>واجهة الموظف وحدها</b>.</param>
    public IReadOnlyList<Document> WriteOffRequests(string? locationId = null) =>
        Documents.All.Where(d => d.Type.Code == WriteOffRequestType
                                 && d.Status == DocumentStatus.Approved
                                 && (locationId is null
                                     || string.Equals(d.LocationId, locationId, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(d => d.Date).ThenBy(d => d.Id, StringComparer.Ordinal).ToList();

    /// <summary>سبب طلب الهالك: ملاحظة الوثيقة.</summary>
    public static string ReasonOf(Document request) => request.Notes ?? "";

    /// <summary>
    /// طلب هالك: وثيقة معتمَدة بسببها وأصنافها من كتب المخزن، لا تتجاوز رصيده،
    /// تنتظر مَن يقرّها أو يرفضها.
    /// </summary>
    public Document RequestWriteOff(string locationId, DateOnly date,
                                    IReadOnlyList<WriteOffRequestLine> lines, string reason) =>
        _transaction.Run("RequestWriteOff", () =>
        {
            var location = OwnWarehouse(locationId, "الهالك");
            _transaction.AuthorizeLocation("RequestWriteOff", location.Id);
            // Line breaks are flattened because the notes field is also parsed line by line
            // elsewhere.
            string clean = (reason ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (clean.Length == 0) throw new DomainException("سبب الهالك مطلوب.");
            if (clean.Length > MaxNoteLength) throw new DomainException($"الملاحظة حتى {MaxNoteLength} حرف.");
            if (lines.Count == 0) throw new DomainException("طلب الهالك بلا سطور.");
            var doc = Documents.Create(WriteOffRequestType, date, _companyId, _branchId,
                _currency ?? _inventory.ValuationCurrency, notes: clean,
                locationId: location.Id);
            // Duplicate lines for one item are merged case-insensitively before the balance check,
            // so split lines cannot each pass the check on their own.
            foreach (var g in lines.GroupBy(l => (l.ItemId ?? "").Trim(), StringComparer.OrdinalIgnoreCase))
            {
                var item = _inventory.FindItem(g.Key) ?? throw new DomainException("صنف غير معرّف: " + g.Key);
                if (!StockItemKinds.IsGoods(item.Kind)) throw new DomainException(
                    "الصنف " + item.Id + " خامة؛ طلب الهالك للكتب وحدها.");
                var qty = g.Sum(l => l.Quantity);
                if (qty <= 0) throw new DomainException("كمية " + item.Id + " موجبة.");
                var onHand = _inventory.QuantityAt(item.Id, location.Id);
                if (qty > onHand) throw new DomainException(
                    $"رصيد {item.Name} في {location.Name} هو {onHand} والمطلوب للهالك {qty}.");
                doc.AddLine(new DocumentLine(item.Id, qty, 0m, TaxCategory: TaxCategory.Standard));
            }
            // The request is only approved, never numbered or posted, so no stock leaves until it
            // is accepted.
            Documents.Approve(doc);
            return doc;
        });

    /// <summary>الطلب المنتظر إقراره بعينه: أمام إقرار الطلب ورفضه معًا.</summary>
    internal static Document AwaitingWriteOff(DocumentService documents, string requestId)
    {
        var doc = documents.Find((requestId ?? "").Trim())
                  ?? throw new DomainException("مستند غير معرّف: " + requestId);
        if (doc.Type.Code != WriteOffRequestType || doc.Status != DocumentStatus.Approved)
            throw new DomainException($"المستند {doc.Number ?? doc.Id} ليس طلب هالك ينتظر.");
        return doc;
    }

    /// <summary>رفض طلب الهالك: يُلغى الطلب المنتظر.</summary>
    public void RejectWriteOff(string requestId) => _transaction.Run("RejectWriteOff", () =>
    {
        var request = AwaitingWriteOff(Documents, requestId);
        // A request without a location authorizes against the empty id.
        _transaction.AuthorizeLocation("RejectWriteOff", request.LocationId ?? "");
        Documents.Cancel(request);
    });

    /// <summary>الرصيد المنتظر استلامه من فاتورة أمر: المطلوب مخصومًا ما دخل بمحاضر الاستلام.</summary>
    public IReadOnlyList<(string ItemId, decimal Remaining)> OrderRemaining(Document order)
    {
        // Any order type other than a print order is matched against purchase invoices.
        string receiptType = order.Type.Code == PrintOrderType ? PrintReceiptType : PurchaseInvoiceType;
        var received = Documents.All
            .Where(d => d.Type.Code == receiptType && d.Status == DocumentStatus.Posted
                        && d.References.Contains(order.Id, StringComparer.Ordinal))
            .SelectMany(d => d.Lines)
            .GroupBy(l => l.ItemId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity), StringComparer.OrdinalIgnoreCase);
        return order.Lines
            .GroupBy(l => l.ItemId, StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.First().ItemId,
                Math.Max(0, g.Sum(l => l.Quantity) - received.GetValueOrDefault(g.Key))))
            .ToList();
    }

    /// <summary>أمر طباعة أو أمر شراء مرحَّل.</summary>
    private static bool IsOrder(Document d) => d.Status == DocumentStatus.Posted
                                               && d.Type.Code is PrintOrderType or PurchaseOrderType;

    /// <summary>الأمر الذي يشير إليه محضر العدّ.</summary>
    public Document? OrderOf(Document count) => count.References
        .Select(Documents.Find).FirstOrDefault(d => d is not null && IsOrder(d));

    /// <summary>استلام المحضر المرحَّل: محضر استلام الطباعة أو فاتورة الشراء المشيرة إليه.</summary>
    public Document? PostingOf(Document count) => Documents.All.FirstOrDefault(d =>
        d.Type.Code is PrintReceiptType or PurchaseInvoiceType && d.Status == DocumentStatus.Posted
        && d.References.Contains(count.Id, StringComparer.Ordinal));

    /// <summary>المحاضر المرحَّلة، بالأحدث أولاً.</summary>
    /// <param name="locationId">قصر المحاضر على موقع واحد — <b>واجهة الموظف وحدها</b>.</param>
    public IReadOnlyList<Document> Counts(string? locationId = null) => Documents.All
        .Where(d => d.Type.Code == CountType && d.Status == DocumentStatus.Posted
                    && (locationId is null || string.Equals(d.LocationId, locationId, StringComparison.OrdinalIgnoreCase)))
        .OrderByDescending(d => d.Number, StringComparer.Ordinal).ToList();

    /// <summary>المحاضر التي لم يُرحَّل استلامها: واحد منها يحجب محضرًا جديدًا على أمره.</summary>
    public IReadOnlyList<Document> CountsAwaitingPosting(string? locationId = null) =>
        Counts(locationId).Where(c => PostingOf(c) is null).OrderBy(c => c.Number, StringComparer.Ordinal).ToList();

    /// <summary>
    /// الأوامر التي بقي منها ما يُستلم ولا محضر ينتظر ترحيله عليها،
    /// أقربها موعدًا أولًا.
    /// </summary>
    public IReadOnlyList<PendingReceiptRow> PendingReceipts()
    {
        // Orders that already have a count awaiting posting are hidden, since CountReceipt would
        // refuse a new count on them.
        var awaiting = CountsAwaitingPosting().Select(OrderOf).Where(o => o is not null)
            .Select(o => o!.Id).ToHashSet(StringComparer.Ordinal);
        return Documents.All
            .Where(d => IsOrder(d) && !awaiting.Contains(d.Id))
            .Select(d => new PendingReceiptRow(d,
                OrderRemaining(d).Where(r => r.Remaining > 0).ToList()))
            .Where(r => r.Lines.Count > 0)
            .OrderBy(r => r.Order.ValidUntil ?? r.Order.Date).ThenBy(r => r.Order.Number, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>سطور محضر العدّ: المنتظر والسليم والتالف لكل صنف.</summary>
    public static IReadOnlyList<CountLine> LinesOf(Document count)
    {
        // ملاحظة المحضر: «expected.صنف=كمية» و«damaged.صنف=كمية».
        var expected = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var damaged = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in (count.Notes ?? "").Split('\n'))
        {
            int eq = line.IndexOf('=');
            int dot = line.IndexOf('.');
            // Lines without a dot before the equals sign, including the note line, are skipped.
            if (eq < 0 || dot < 0 || dot > eq) continue;
            string kind = line[..dot];
            string id = line[(dot + 1)..eq];
            if (!decimal.TryParse(line[(eq + 1)..], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal qty))
                continue;
            // A repeated key keeps the last value; items missing from the notes read as zero.
            if (kind == "expected") expected[id] = qty;
            else if (kind == "damaged") damaged[id] = qty;
        }
        return count.Lines
            .Select(l => new CountLine(l.ItemId, expected.GetValueOrDefault(l.ItemId), l.Quantity,
                damaged.GetValueOrDefault(l.ItemId)))
            .ToList();
    }

    /// <summary>ملاحظة المحضر ما بعد سطر <c>note=</c>؛ وما عداها بيانات العدّ.</summary>
    public static string? NoteOf(Document count) =>
        (count.Notes ?? "").Split('\n').FirstOrDefault(l => l.StartsWith("note=", StringComparison.Ordinal))?
            .Substring("note=".Length);

    /// <summary>
    /// محضر عدّ الاستلام على أمر مرحَّل في مخزن من مخازن الدار: سطوره المعدود السليم،
    /// وملاحظته المنتظر والتالف. لا يُفتح محضر ثانٍ على أمر ما دام له محضر لم يُرحَّل استلامه.
    /// </summary>
    public Document CountReceipt(string orderId, string locationId, DateOnly date,
                                 IReadOnlyList<CountedLine> lines, string? note = null) =>
        _transaction.Run("CountReceipt", () =>
        {
            var order = Documents.Find((orderId ?? "").Trim()) ?? throw new DomainException("أمر غير معرّف: " + orderId);
            if (!IsOrder(order)) throw new DomainException(
                "المستند " + (order.Number ?? order.Id) + " ليس أمر طباعة ولا أمر شراء معتمدًا.");
            var location = _inventory.Location((locationId ?? "").Trim());
            if (location.Kind != LocationKind.Own) throw new DomainException(
                $"الموقع «{location.Name}» موقع أمانة؛ الاستلام في مخازن الدار وحدها.");
            _transaction.AuthorizeLocation("CountReceipt", location.Id);
            // Only one unposted count per order is allowed; a new count must wait until the
            // previous one is received.
            var open = CountsAwaitingPosting().FirstOrDefault(c => OrderOf(c)?.Id == order.Id);
            if (open is not null) throw new DomainException(
                $"على الأمر {order.Number} محضر {open.Number} لم يُرحَّل استلامه بعد.");
            var remaining = OrderRemaining(order).ToDictionary(r => r.ItemId, r => r.Remaining, StringComparer.OrdinalIgnoreCase);
            var counted = new Dictionary<string, (decimal Sound, decimal Damaged)>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in lines)
            {
                string id = (l.ItemId ?? "").Trim();
                // Only items still in the order's remaining list are accepted, even those with
                // zero left.
                if (!remaining.ContainsKey(id)) throw new DomainException($"الصنف {id} ليس في الأمر {order.Number}.");
                if (l.Sound < 0 || l.Damaged < 0) throw new DomainException("عدد الصنف " + id + " لا يكون سالبًا.");
                var o = counted.GetValueOrDefault(id);
                counted[id] = (o.Sound + l.Sound, o.Damaged + l.Damaged);
            }
            // Sound and damaged are summed, so a count that is all damaged is still accepted.
            if (counted.Values.Sum(c => c.Sound + c.Damaged) <= 0) throw new DomainException("لا شيء معدود في المحضر.");
            string notice = (note ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (notice.Length > MaxNoteLength) throw new DomainException($"الملاحظة حتى {MaxNoteLength} حرف.");
            // The expected figure recorded is the remaining quantity at count time, not the
            // ordered quantity.
            var countedItems = remaining.Keys.Where(counted.ContainsKey).ToList();
            // Notes are one "key=value" per line in the invariant culture, matching the parsing in
            // LinesOf and NoteOf.
            string notes = string.Join("\n", countedItems.Select(k => "expected." + k + "=" + FormatCounted(remaining[k]))
                .Concat(countedItems.Where(k => counted[k].Damaged > 0)
                    .Select(k => "damaged." + k + "=" + FormatCounted(counted[k].Damaged)))
                .Concat(notice.Length > 0 ? new[] { "note=" + notice } : Array.Empty<string>()));
            var doc = Documents.Create(CountType, date, _companyId, _branchId,
                _currency ?? order.Currency, partnerId: order.PartnerId, notes: notes,
                locationId: location.Id);
            foreach (var k in countedItems)
                doc.AddLine(new DocumentLine(_inventory.FindItem(k)?.Id ?? k, counted[k].Sound,
                    0m, TaxCategory: TaxCategory.Standard));
            doc.ReferenceTo(order.Id);
            Documents.Approve(doc);
            Documents.AssignNumber(doc);
            // Posting the count moves no stock here; the receipt that later references it does
            // that.
            Documents.Post(doc);
            return doc;
        });

    /// <summary>
    /// محضر العدّ المرحَّل على أمر من النوع المطلوب، ولم يُرحَّل استلامه بعد.
    /// </summary>
    internal static Document AwaitingCount(DocumentService documents, string countId, string orderType)
    {
        var count = documents.Find((countId ?? "").Trim())
                    ?? throw new DomainException("محضر عدّ غير معرّف: " + countId);
        if (count.Type.Code != CountType || count.Status != DocumentStatus.Posted)
            throw new DomainException($"المستند {count.Number ?? count.Id} ليس محضر عدّ استلام.");
        // The count must reference a posted order of the requested type, so a print count cannot
        // be received as a purchase.
        if (count.References.Select(documents.Find)
                .FirstOrDefault(d => d is not null && d.Type.Code == orderType && d.Status == DocumentStatus.Posted) is null)
            throw new DomainException($"المحضر {count.Number} ليس على أمر من هذا النوع.");
        var posting = documents.All.FirstOrDefault(d => d.Type.Code is PrintReceiptType or PurchaseInvoiceType
            && d.Status == DocumentStatus.Posted
            && d.References.Contains(count.Id, StringComparer.Ordinal));
        if (posting is not null) throw new DomainException($"المحضر {count.Number} رُحّل استلامه من قبل بالمستند {posting.Number}.");
        return count;
    }

    /// <summary>بطاقات الدار: تُنشأ بها مواقع المعارض والحجوز النظامية.</summary>
    public MasterDataService? MasterData { get; init; }

    /// <summary>
    /// موقع حجز نظامي: يُنشأ عند أول استعمال له، ولا يصلح له موقع أمانة.
    /// </summary>
    private StockLocation SystemLocation(string id, string name)
    {
        var existing = _inventory.FindLocation(id);
        if (existing is not null)
        {
            // An existing consignment location with a reserved id is refused rather than reused.
            if (existing.Kind != LocationKind.Own)
                throw new DomainException($"الموقع {id} موقع أمانة؛ لا يصلح لما تحجزه له النواة.");
            return existing;
        }
        var masterData = MasterData ?? throw new DomainException("إنشاء موقع النواة يحتاج بطاقات الدار.");
        return masterData.SaveLocation(new StockLocation(id, name, LocationKind.Own, null, null));
    }

    /// <summary>هل هو إذن شحن إلى «في الطريق»: يُعرف بعلامته وحدها.</summary>
    public static bool IsDispatch(Document d) => d.Type.Code == TransferType
        && (d.Notes ?? "").Split('\n').Contains(DispatchMark, StringComparer.Ordinal);

    /// <summary>استلام الشحنة بعينه: الإذن الوارد المشير إليها، ولا غيره.</summary>
    public Document? ArrivalOf(Document dispatch) => Documents.All.FirstOrDefault(d =>
        d.Type.Code == TransferType && d.Status == DocumentStatus.Posted && !IsDispatch(d)
        && d.References.Contains(dispatch.Id, StringComparer.Ordinal));

    /// <summary>المخزن الذي خرجت منه الشحنة: موقع أول حركة خصم بالإذن.</summary>
    public string? DispatchSource(Document dispatch) =>
        _inventory.Moves.FirstOrDefault(m => m.SourceType == "Document" && m.SourceId == dispatch.Id
                                             && m.QuantityOut > 0)?.LocationId;

    /// <summary>الشحنات التي لما تُستلم بعد، قديمها أولاً.</summary>
    public IReadOnlyList<Document> InTransit(string? destinationId = null) =>
        Documents.All
            .Where(d => d.Status == DocumentStatus.Posted && IsDispatch(d) && ArrivalOf(d) is null
                && (destinationId is null || string.Equals(d.LocationId, destinationId, StringComparison.OrdinalIgnoreCase)))
            .OrderBy(d => d.Date).ThenBy(d => d.Number, StringComparer.Ordinal).ToList();

    /// <summary>الشحن: إذن تحويل يخصم من المصدر إلى «في الطريق» ويحمل الوجهة.</summary>
    public Document DispatchTransfer(StockTransfer t) => _transaction.Run("DispatchTransfer", () =>
    {
        var from = OwnWarehouse(t.FromLocationId, "المصدر");
        var to = OwnWarehouse(t.ToLocationId, "الوجهة");
        _transaction.AuthorizeLocation("DispatchTransfer", from.Id);
        if (string.Equals(from.Id, to.Id, StringComparison.OrdinalIgnoreCase)) throw new DomainException("مخزن المصدر والوجهة واحد.");
        if (t.Lines.Count == 0) throw new DomainException("إذن التحويل بلا سطور.");
        var transit = SystemLocation(TransitLocationId, "في الطريق");
        var doc = Documents.Create(TransferType, t.Date, _companyId, _branchId,
            _currency ?? _inventory.ValuationCurrency, notes: DispatchMark, locationId: to.Id);
        for (int i = 0; i < t.Lines.Count; i++)
        {
            var l = t.Lines[i];
            int row = i + 1;
            var item = _inventory.FindItem(l.ItemId ?? "")
                       ?? throw new DomainException($"السطر {row}: صنف غير معرّف: {l.ItemId}");
            if (l.Quantity <= 0) throw new DomainException($"السطر {row}: الكمية موجبة.");
            decimal onHand = _inventory.QuantityAt(item.Id, from.Id);
            if (l.Quantity > onHand) throw new DomainException(
                $"السطر {row}: رصيد {item.Name} في {from.Name} هو {onHand} والمطلوب {l.Quantity}.");
            doc.AddLine(new DocumentLine(item.Id, l.Quantity, 0m, TaxCategory: TaxCategory.Standard));
        }
        Documents.Approve(doc);
        Documents.AssignNumber(doc);
        // A blank description falls back to a source-to-destination label.
        string label = string.IsNullOrWhiteSpace(t.Description) ? $"شحن {from.Name} ← {to.Name}" : t.Description.Trim();
        foreach (var l in doc.Lines)
            _inventory.Transfer(t.Date, l.ItemId, from.Id, transit.Id, l.Quantity,
                "Document", doc.Id, $"{label} ({doc.Number})");
        Documents.Post(doc);
        return doc;
    });

    /// <summary>
    /// استلام الشحنة: الإذن الوارد من «في الطريق» إلى مخزن الوجهة، مشيرًا إلى الشحنة.
    /// </summary>
    public Document ReceiveTransfer(string dispatchId, DateOnly date) =>
        _transaction.Run("ReceiveTransfer", () =>
    {
        var dispatch = Documents.Find((dispatchId ?? "").Trim())
                       ?? throw new DomainException("مستند غير معرّف: " + dispatchId);
        if (dispatch.Status != DocumentStatus.Posted || !IsDispatch(dispatch))
            throw new DomainException($"المستند {dispatch.Number ?? dispatch.Id} ليس شحنة تحويل في الطريق.");
        if (ArrivalOf(dispatch) is { } done)
            throw new DomainException($"الشحنة {dispatch.Number} استُلمت من قبل بالإذن {done.Number}.");
        var to = OwnWarehouse(dispatch.LocationId, "الوجهة");
        _transaction.AuthorizeLocation("ReceiveTransfer", to.Id);
        if (date < dispatch.Date)
            throw new DomainException($"تاريخ الاستلام قبل تاريخ الشحنة {dispatch.Number}.");
        var doc = Documents.Create(TransferType, date, _companyId, _branchId,
            _currency ?? dispatch.Currency, locationId: to.Id);
        // The arrival copies the dispatched lines in full; partial arrival is not possible.
        foreach (var l in dispatch.Lines)
            doc.AddLine(new DocumentLine(l.ItemId, l.Quantity, 0m, TaxCategory: TaxCategory.Standard));
        doc.ReferenceTo(dispatch.Id);
        Documents.Approve(doc);
        Documents.AssignNumber(doc);
        foreach (var l in doc.Lines)
            _inventory.Transfer(date, l.ItemId, TransitLocationId, to.Id, l.Quantity,
                "Document", doc.Id, $"استلام الشحنة {dispatch.Number} ({doc.Number})");
        Documents.Post(doc);
        return doc;
    });

    /// <summary>
    /// مخزن يُحوَّل منه أو إليه: لا أمانة لموزع، ولا «في الطريق».
    /// </summary>
    private StockLocation OwnWarehouse(string? id, string what)
    {
        var location = _inventory.FindLocation((id ?? "").Trim())
                       ?? throw new DomainException($"مخزن {what} غير معرّف: " + id);
        if (location.Kind != LocationKind.Own)
            throw new DomainException($"{location.Name} موقع أمانة لدى موزع؛ التسليم إليه بمستند الأمانة لا بالتحويل.");
        // Transit is refused here so stock reaches it only through dispatch and arrival.
        if (string.Equals(location.Id, TransitLocationId, StringComparison.OrdinalIgnoreCase))
            throw new DomainException("«في الطريق» لا يُحوَّل منه ولا إليه إلا بالشحن والاستلام.");
        return location;
    }

    /// <summary>المرتجع المرحَّل من فاتورة البيع أو من الأمانة، ما لم يكن من المستندات غير المتتبَّعة.</summary>
    private bool IsReturn(Document d) => d.Status == DocumentStatus.Posted
                                         && d.Type.Code is SaleReturnType or ConsignmentReturnType
                                         && !Untracked.Contains(d.Id);

    /// <summary>المخزن الذي أدخل المرتجع: من حركاته، لا من الوثيقة.</summary>
    public string? ReturnLocation(Document d) => _inventory.Moves.FirstOrDefault(m =>
        m.SourceType == "Document" && m.SourceId == d.Id && m.QuantityIn > 0
        && _inventory.FindLocation(m.LocationId) is { Kind: LocationKind.Own })?.LocationId;

    /// <summary>ما أدخله المرتجع أصلا، صنفًا بصنف — أساس الفحص.</summary>
    public IReadOnlyList<(string ItemId, decimal Quantity)> Returned(Document d) => _inventory.Moves
        .Where(m => m.SourceType == "Document" && m.SourceId == d.Id && m.QuantityIn > 0
                    && _inventory.FindLocation(m.LocationId) is { Kind: LocationKind.Own })
        .GroupBy(m => m.ItemId, StringComparer.OrdinalIgnoreCase)
        .Select(g => (g.First().ItemId, g.Sum(m => m.QuantityIn)))
        .ToList();

    /// <summary>إذن فحص المرتجع، إن كان.</summary>
    public Document? InspectionOf(Document returned) => Documents.All.FirstOrDefault(d =>
        d.Type.Code == InspectionType && d.Status == DocumentStatus.Posted
        && d.References.Contains(returned.Id, StringComparer.Ordinal));

    /// <summary>المرتجعات التي لما تُفحص، قديمها أولا.</summary>
    /// <param name="locationId">قصر المرتجعات على موقع واحد — <b>واجهة الموظف وحدها</b>.</param>
    public IReadOnlyList<PendingReturnRow> PendingReturns(string? locationId = null) => Documents.All
        .Where(IsReturn).Where(d => InspectionOf(d) is null).Select(d => (d, ReturnLocation(d)))
        .Where(x => x.Item2 is not null && (locationId is null
                                            || string.Equals(x.Item2, locationId, StringComparison.OrdinalIgnoreCase)))
        .OrderBy(x => x.Item1.Date).ThenBy(x => x.Item1.Number, StringComparer.Ordinal)
        .Select(x => new PendingReturnRow(x.Item1, x.Item2!, Returned(x.Item1))).ToList();

    /// <summary>أذون الفحص، الأحدث أولا.</summary>
    /// <param name="locationId">قصر الأذون على موقع واحد — <b>واجهة الموظف وحدها</b>.</param>
    public IReadOnlyList<Document> Inspections(string? locationId = null) => Documents.All
        .Where(d => d.Type.Code == InspectionType && d.Status == DocumentStatus.Posted
                    && (locationId is null || string.Equals(d.LocationId, locationId, StringComparison.OrdinalIgnoreCase)))
        .OrderByDescending(d => d.Number, StringComparer.Ordinal).ToList();

    /// <summary>
    /// سطور إذن الفحص: السليم من سطوره، والتالف من ملاحظته؛ ما لم يُذكر تالفه فتالفه صفر.
    /// </summary>
    public static IReadOnlyList<InspectionLine> InspectionLines(Document inspection)
    {
        var damaged = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in (inspection.Notes ?? "").Split('\n'))
        {
            int eq = line.IndexOf('=');
            // Only lines starting with "damaged." are read; the note line is ignored.
            if (line.StartsWith("damaged.", StringComparison.Ordinal) && eq >= 0
                && decimal.TryParse(line[(eq + 1)..], NumberStyles.Number,
                    CultureInfo.InvariantCulture, out decimal n))
                damaged[line[("damaged.".Length)..eq]] = n;
        }
        return inspection.Lines.Select(l => new InspectionLine(l.ItemId, l.Quantity,
            damaged.GetValueOrDefault(l.ItemId))).ToList();
    }

    /// <summary>
    /// فحص المرتجع: إذن يُفصل به السليم عن التالف.
    /// <b>الفحص يشمل المرتجع كله</b>: لكل صنف سليمه وتالفه معًا يساويان ما أدخله المرتجع.
    /// السليم يبقى في موقعه، والتالف يُنقل إلى موقع التالف.
    /// </summary>
    public Document InspectReturn(string returnId, DateOnly date,
                                  IReadOnlyList<InspectedLine> lines, string? note = null) =>
        _transaction.Run("InspectReturn", () =>
        {
            var ret = Documents.Find((returnId ?? "").Trim())
                      ?? throw new DomainException("مستند غير معرّف: " + returnId);
            if (!IsReturn(ret))
                throw new DomainException($"المستند {ret.Number ?? ret.Id} ليس مرتجعًا ينتظر الفحص.");
            if (InspectionOf(ret) is { } done)
                throw new DomainException($"المرتجع {ret.Number} فُحص من قبل بالإذن {done.Number}.");
            string location = ReturnLocation(ret)
                              ?? throw new DomainException($"لا مخزن دخله المرتجع {ret.Number}.");
            _transaction.AuthorizeLocation("InspectReturn", location);
            if (date < ret.Date) throw new DomainException(
                $"تاريخ الفحص قبل تاريخ المرتجع {ret.Number}.");
            var back = Returned(ret).ToDictionary(r => r.ItemId, r => r.Quantity, StringComparer.OrdinalIgnoreCase);
            var got = new Dictionary<string, (decimal Sound, decimal Damaged)>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in lines)
            {
                string id = (l.ItemId ?? "").Trim();
                if (!back.ContainsKey(id)) throw new DomainException($"الصنف {id} ليس في المرتجع {ret.Number}.");
                if (l.Sound < 0 || l.Damaged < 0) throw new DomainException("عدد الصنف " + id + " لا يكون سالبًا.");
                var o = got.GetValueOrDefault(id);
                got[id] = (o.Sound + l.Sound, o.Damaged + l.Damaged);
            }
            // الفحص كله لا بعضه: ما لم يُذكر من أصناف المرتجع يُرفض.
            foreach (var (item, qty) in back)
            {
                var c = got.GetValueOrDefault(item);
                if (c.Sound + c.Damaged != qty) throw new DomainException(
                    $"فُحص من {item} {c.Sound + c.Damaged} والمرتجع {qty}؛ الفحص يشمل المرتجع كله.");
            }
            string notice = (note ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            if (notice.Length > MaxNoteLength) throw new DomainException($"الملاحظة حتى {MaxNoteLength} حرف.");
            string notes = string.Join("\n", back.Keys.Where(k => got[k].Damaged > 0)
                .Select(k => "damaged." + k + "=" + FormatInspected(got[k].Damaged))
                .Concat(notice.Length > 0 ? new[] { "note=" + notice } : Array.Empty<string>()));
            var doc = Documents.Create(InspectionType, date, _companyId, _branchId,
                _currency ?? ret.Currency, partnerId: ret.PartnerId,
                notes: notes.Length == 0 ? null : notes, locationId: location);
            // سطر لكل صنف بكمية السليم؛ التالف في الملاحظة.
            foreach (var item in back.Keys)
                doc.AddLine(new DocumentLine(item, got[item].Sound, 0m, TaxCategory: TaxCategory.Standard));
            doc.ReferenceTo(ret.Id);
            Documents.Approve(doc);
            Documents.AssignNumber(doc);
            // Sound stock stays where the return put it; only damaged quantities move.
            if (got.Values.Any(c => c.Damaged > 0))
            {
                // التالف يُنقل إلى موضع واحد.
                var damagedLocation = SystemLocation(DamagedLocationId, "التالف");
                foreach (var item in back.Keys.Where(k => got[k].Damaged > 0))
                    _inventory.Transfer(date, item, location, damagedLocation.Id, got[item].Damaged,
                        "Document", doc.Id, $"تالف من المرتجع {ret.Number} ({doc.Number})");
            }
            Documents.Post(doc);
            return doc;
        });

    public WarehouseOperations(InventoryEngine inventory, UnitOfWork transaction)
        : this(inventory, transaction, null, null, new HashSet<string>(), null, "", "")
    {
    }

    /// <summary>
    /// مستندات لا يتتبعها المخزن: لا تظهر مرتجعاتها ولا مهام صرفها.
    /// </summary>
    public IReadOnlySet<string> Untracked { get; init; } = new HashSet<string>();

    public WarehouseOperations(InventoryEngine inventory, UnitOfWork transaction,
        DocumentService? documents, Ledger? ledger, IReadOnlySet<string> partyAccounts,
        Currency? currency, string companyId, string branchId)
    {
        _inventory = inventory;
        _transaction = transaction;
        _documents = documents;
        _ledger = ledger;
        _partyAccounts = partyAccounts;
        _currency = currency;
        _companyId = companyId;
        _branchId = branchId;
    }

    /// <summary>
    /// Resolved lazily so that inventory-only uses can run without a document service.
    /// </summary>
    private DocumentService Documents => _documents ?? throw new DomainException("تشغيل الصرف يحتاج مستندات الدار.");

    /// <summary>حفظ مواقع الأصناف على رفوف مخزن من مخازن الدار.</summary>
    /// <returns>عدد المواقع التي حُفظت.</returns>
    public int SaveBins(string locationId, IReadOnlyList<BinEntry> bins) => _transaction.Run("SaveBins", () =>
    {
        var location = _inventory.Location((locationId ?? "").Trim());
        if (location.Kind != LocationKind.Own) throw new DomainException(
            $"الموقع «{location.Name}» موقع أمانة؛ مواقع الرفوف لمخازن الدار وحدها.");
        _transaction.AuthorizeLocation("SaveBins", location.Id);
        if (bins.Count == 0) throw new DomainException("لا مواقع للحفظ.");
        // Entries are not checked against known items before the bin is set.
        foreach (var b in bins)
            _inventory.SetBin(location.Id, b.ItemId ?? "", b.Bin);
        return bins.Count;
    });

    /// <summary>حفظ عبوة الكرتونة لكل صنف؛ العبوة الفارغة تمحوها.</summary>
    /// <returns>عدد الأصناف التي حُفظت.</returns>
    public int SaveCartons(IReadOnlyList<CartonEntry> cartons) => _transaction.Run("SaveCartons", () =>
    {
        if (cartons.Count == 0) throw new DomainException("لا عبوات للحفظ.");
        foreach (var c in cartons)
        {
            var item = _inventory.FindItem(c.ItemId ?? "")
                       ?? throw new DomainException("صنف غير معرّف: " + c.ItemId);
            // A null quantity clears the carton size; any given value must lie between 1 and
            // MaxCarton.
            if (c.Quantity is { } q && (q < 1 || q > MaxCarton))
                throw new DomainException($"عبوة كرتونة {item.Id} من 1 إلى {MaxCarton} نسخة.");
            _inventory.Register(item with { CartonQuantity = c.Quantity });
        }
        return cartons.Count;
    });

    /// <summary>يُصرف من المخزن: تسليم أمانة أو فاتورة بيع آجلة، مرحَّلان.</summary>
    public bool IsIssuable(Document d) => d.Status == DocumentStatus.Posted
                                          && !Untracked.Contains(d.Id)
                                          && (d.Type.Code == ConsignmentDeliveryType
                                              || (d.Type.Code == SaleInvoiceType && IsCredit(d)));

    /// <summary>الفاتورة الآجلة: قيد الفاتورة فيه نصيب للحسابات المعروفة بالحساب.</summary>
    private bool IsCredit(Document d)
    {
        // A sale with no journal entry, or a service with no ledger, is treated as not on credit.
        if (_ledger is { } ledger && d.JournalEntryNumber is { } number)
            return ledger.Get(number).Lines.Any(l => _partyAccounts.Contains(l.AccountCode));
        return false;
    }

    /// <summary>
    /// المخزن الذي خرج منه المستند: أول حركة خصم بالمستند في مخزن من مخازن الدار.
    /// </summary>
    public string? IssueLocation(Document d) => _inventory.Moves.FirstOrDefault(m =>
        m.SourceType == "Document" && m.SourceId == d.Id && m.QuantityOut > 0
        && _inventory.FindLocation(m.LocationId) is { Kind: LocationKind.Own })?.LocationId;

    /// <summary>المطلوب صرفه: لكل صنف مجموعه، وما ليس بصنف لا يُصرف.</summary>
    public IReadOnlyList<PickedLine> Required(Document d) => d.Lines
        .Where(l => _inventory.FindItem(l.ItemId) is not null && l.Quantity > 0)
        .GroupBy(l => l.ItemId, StringComparer.OrdinalIgnoreCase)
        .Select(g => new PickedLine(g.First().ItemId, g.Sum(l => l.Quantity))).ToList();

    /// <summary>أمر الصرف الذي صار للمستند، إن جُهز.</summary>
    public Document? IssueOf(Document source) => Documents.All.FirstOrDefault(d =>
        d.Type.Code == IssueType
        && d.Status is DocumentStatus.Approved or DocumentStatus.Posted
        && d.References.Contains(source.Id, StringComparer.Ordinal));

    /// <summary>حال المستند في المخزن: الخطوة الظاهرة في مهمة موظف الصرف بعمود «الحالة».</summary>
    public IssueState StateOf(Document source)
    {
        // Documents that are not issuable report as delivered, so they never appear as open tasks.
        if (!IsIssuable(source)) return IssueState.Delivered;
        var order = IssueOf(source);
        if (order is null) return IssueState.Pending;
        return order.Status == DocumentStatus.Posted ? IssueState.Delivered : IssueState.Prepared;
    }

    /// <summary>
    /// مهام موظف الصرف: المستندات التي لم تُسلَّم بعد، معلَّقة أو مجهَّزة، قديمها أولًا.
    /// </summary>
    /// <param name="locationId">قصر المهام على موقع واحد — <b>واجهة الموظف وحدها</b>.</param>
    public IReadOnlyList<PendingIssueRow> Pending(string? locationId = null) => Documents.All
        .Where(IsIssuable)
        .Select(d => (Doc: d, Location: IssueLocation(d), Order: IssueOf(d)))
        .Where(x => x.Location is not null && x.Order?.Status != DocumentStatus.Posted
                    && (locationId is null || string.Equals(x.Location, locationId, StringComparison.OrdinalIgnoreCase)))
        .OrderBy(x => x.Doc.Date).ThenBy(x => x.Doc.Number, StringComparer.Ordinal)
        .Select(x =>
        {
            var required = Required(x.Doc);
            return new PendingIssueRow(x.Doc, x.Location!, x.Order is null ? IssueState.Pending : IssueState.Prepared,
                x.Order, required.Count, required.Sum(l => l.Quantity));
        })
        .ToList();

    /// <summary>أذون الصرف المسلَّمة، الأحدث أولًا.</summary>
    /// <param name="locationId">قصر الأذون على موقع واحد — <b>واجهة الموظف وحدها</b>.</param>
    public IReadOnlyList<Document> Issued(string? locationId = null) => Documents.All
        .Where(d => d.Type.Code == IssueType
                    && d.Status == DocumentStatus.Posted
                    && (locationId is null || string.Equals(d.LocationId, locationId, StringComparison.OrdinalIgnoreCase)))
        .OrderByDescending(d => d.Number, StringComparer.Ordinal)
        .ToList();

    /// <summary>ما يحمله إذن الصرف من معطيات الشحن.</summary>
    public static IssueShipping ShippingOf(Document issue)
    {
        int parcels = 0;
        string? carrier = null, tracking = null;
        foreach (var line in (issue.Notes ?? "").Split('\n'))
        {
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            string key = line[..eq];
            string value = line[(eq + 1)..];
            // A missing or bad parcel count reads as 0.
            if (key == "parcels") int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out parcels);
            else if (key == "carrier") carrier = value;
            else if (key == "tracking") tracking = value;
        }
        return new IssueShipping(parcels, carrier, tracking);
    }

    /// <summary>
    /// تجهيز الصرف: التثبت من أن ما أخرجه الموظف يطابق المستند كاملًا، ثم
    /// إذن صرف <b>مُعتمَد</b> ينتظر التسليم. <b>لا قبول جزئي</b>: ما نقص أو زاد يُرفض.
    /// </summary>
    public Document PrepareIssue(string sourceDocumentId,
                                 IReadOnlyList<PickedLine> picked,
                                 IssueShipping shipping) => _transaction.Run("PrepareIssue", () =>
    {
        var source = Documents.Find(sourceDocumentId ?? "")
                     ?? throw new DomainException("مستند غير معرّف: " + sourceDocumentId);
        if (!IsIssuable(source)) throw new DomainException(
            $"المستند {source.Number ?? source.Id} لا يُصرف من المخزن: فاتورة آجلة أو تسليم أمانة مرحَّلان وحدهما.");
        if (IssueOf(source) is { } done) throw new DomainException(
            $"المستند {source.Number} جُهّز من قبل بإذن الصرف {done.Number ?? done.Id}.");
        string location = IssueLocation(source)
                          ?? throw new DomainException($"لا مخزن خرج منه المستند {source.Number}.");
        _transaction.AuthorizeLocation("PrepareIssue", location);
        if (shipping.Parcels < 1 || shipping.Parcels > 10000)
            throw new DomainException("عدد الطرود من 1 إلى 10000.");

        // التجهيز يُطابق المستند كاملاً: ما نقص منه لا يُقرأ مُلبَّى، وما زاد لا يخرج.
        var required = Required(source).ToDictionary(r => r.ItemId, r => r.Quantity, StringComparer.OrdinalIgnoreCase);
        // Zero-quantity picks are dropped before matching, so they neither count as strange nor
        // fill a line.
        var got = picked.Where(p => p.Quantity != 0)
            .GroupBy(p => p.ItemId ?? "", StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Sum(p => p.Quantity), StringComparer.OrdinalIgnoreCase);
        string? strange = got.Keys.FirstOrDefault(k => !required.ContainsKey(k));
        if (strange is not null)
            throw new DomainException($"الصنف {strange} ليس في المستند {source.Number}.");
        // The KeyValuePair default has a null key when every required quantity matches.
        var wrong = required.FirstOrDefault(r => got.GetValueOrDefault(r.Key) != r.Value);
        if (wrong.Key is not null)
            throw new DomainException(
                $"جُهّز من {wrong.Key} {got.GetValueOrDefault(wrong.Key)} والمطلوب {wrong.Value}؛ التجهيز يطابق المستند كاملًا.");
        string notes = $"parcels={shipping.Parcels}\ncarrier={(shipping.Carrier ?? "").Trim()}\ntracking={(shipping.Tracking ?? "").Trim()}";
        // The issue order is dated with the source document's date, not the delivery date.
        var order = Documents.Create(IssueType, source.Date, _companyId, _branchId,
            _currency ?? source.Currency, source.PartnerId, notes: notes, locationId: location);
        // Lines are rebuilt from the requirement, which the pick has just been shown to equal.
        foreach (var r in Required(source))
            order.AddLine(new DocumentLine(r.ItemId, r.Quantity, 0m, TaxCategory: TaxCategory.Standard));
        order.ReferenceTo(source.Id);
        // The order is only approved here; stock moves and numbering wait for DeliverIssue.
        Documents.Approve(order);
        return order;
    });

    /// <summary>
    /// التسليم: إذن الصرف المجهَّز يُرقَّم ويُرحَّل.
    /// </summary>
    public Document DeliverIssue(string issueDocumentId) => _transaction.Run("DeliverIssue", () =>
    {
        var order = Prepared(issueDocumentId);
        _transaction.AuthorizeLocation("DeliverIssue", order.LocationId ?? "");
        // Numbering happens at delivery, so cancelled orders use no number.
        Documents.AssignNumber(order);
        Documents.Post(order);
        return order;
    });

    /// <summary>إلغاء الأمر قبل الترحيل: يعود المستند معلَّقًا.</summary>
    public void CancelIssue(string issueDocumentId) => _transaction.Run("CancelIssue", () =>
    {
        var order = Prepared(issueDocumentId);
        _transaction.AuthorizeLocation("CancelIssue", order.LocationId ?? "");
        // Cancelling makes IssueOf ignore the order, so the source returns to pending.
        Documents.Cancel(order);
    });

    /// <summary>إذن صرف مُعتمَد ينتظر التسليم: أمام التسليم والإلغاء معًا.</summary>
    private Document Prepared(string id)
    {
        var order = Documents.Find(id ?? "") ?? throw new DomainException("مستند غير معرّف: " + id);
        if (order.Type.Code != IssueType) throw new DomainException(
            "المستند " + (order.Number ?? order.Id) + " ليس إذن صرف.");
        if (order.Status != DocumentStatus.Approved) throw new DomainException(
            $"إذن الصرف {order.Number ?? order.Id} ليس مجهَّزًا ينتظر التسليم (حالته {order.Status}).");
        return order;
    }

    /// <summary>الكمية بالكراتين والنسخ المفردة، إن عُرفت عبوة الصنف.</summary>
    public static (decimal Cartons, decimal Singles)? InCartons(StockItem item, decimal quantity)
    {
        // With no pack size, a non-positive pack or a negative quantity there is no carton split.
        if (item.CartonQuantity is not { } pack || pack <= 0 || quantity < 0) return null;
        // Example: 250 copies with a pack of 100 gives 2 cartons and 50 singles.
        decimal cartons = Math.Floor(quantity / pack);
        return (cartons, quantity - cartons * pack);
    }

    internal static string FormatCounted(decimal v) => v.ToString(CultureInfo.InvariantCulture);
    internal static string FormatInspected(decimal v) => v.ToString(CultureInfo.InvariantCulture);
}
