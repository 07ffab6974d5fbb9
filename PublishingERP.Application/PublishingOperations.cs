/*
 * Carries out a publisher's accounting acts: buying pre-publication services, receiving and paying
 * for printed books, cash sales, consignment delivery, sale and return, write-offs and royalty
 * accrual. Every public operation runs inside `_transaction.Run` under its own name. Inside, the
 * usual order is: create a typed document, add its lines, approve it, number it, move stock
 * through the inventory engine where stock changes, post an `AccountingEvent`, then mark the
 * document posted with the resulting entry number. Where an edition arrives as an id, it is
 * resolved through the `MasterData` catalog and the `Printings` helper. All amounts are in the one
 * company currency, which is checked against the inventory valuation currency at construction.
 */
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// The use cases of a publisher, each one a complete, atomic accounting act.
/// This is the layer a button calls. Everything it does runs inside one transaction, and
/// every financial change is preceded by a validated document.
/// </summary>
public sealed class PublishingOperations
{
    /// <summary>
    /// Collaborators are set once in the constructor. `_currency` is the company currency used for
    /// every document, event and rounding in this class.
    /// </summary>
    private readonly DocumentService _documents;
    private readonly InventoryEngine _inventory;
    private readonly PostingEngine _posting;
    private readonly AccountingPolicy _policy;
    private readonly UnitOfWork _transaction;
    private readonly Currency _currency;

    public PublishingOperations(DocumentService documents, InventoryEngine inventory, PostingEngine posting, AccountingPolicy policy, UnitOfWork transaction, Currency baseCurrency)
    {
        // Refuses to build when stock is valued in a different currency from the company's,
        // because receipts and issues pass inventory values straight into postings with no
        // conversion.
        if (inventory.ValuationCurrency != baseCurrency)
        {
            throw new DomainException($"عملة تقييم المخزون ({inventory.ValuationCurrency}) تخالف عملة الشركة ({baseCurrency}).");
        }

        _currency = baseCurrency;
        _documents = documents;
        _inventory = inventory;
        _posting = posting;
        _policy = policy;
        _transaction = transaction;
    }

    /// <summary>
    /// كتالوج النشر: منه تُحلّ الطبعات بمعرّفاتها حين يُضبط.
    /// </summary>
    public MasterDataService? MasterData { get; init; }

    // ---------------------------------------------------------------- PrePublicationService

    /// <summary>
    /// شراء خدمة ما قبل النشر لطبعة يُدلّ عليها بمعرّفها، على عملة الشركة.
    /// </summary>
    public Document BuyPrePublicationService(DateOnly date, string companyId, string branchId, string supplierId, string category, decimal net, string editionId, TaxCategory tax = TaxCategory.Exempt)
    {
        // The edition lookup happens inside the transaction, before any document is created. The
        // cost sheet built here is new and already in the company currency, so it needs none of
        // the currency check the other overload makes.
        return _transaction.Run("BuyPrePublicationService", () =>
        {
            // لا تُفترض طبعة: تُحلّ من المعرّف الذي يسمّيها المدخل.
            var edition = Printings.First(editionId, null, _documents, MasterData);
            return BuyService(date, companyId, branchId, supplierId, category, net, new EditionCostSheet(edition.Id, _currency), tax);
        });
    }

    /// <summary>
    /// شراء خدمة لطبعة على كشف تكلفتها. لا تُحوَّل العملة هنا:
    /// كشفٌ بغير عملة الشركة يُرفض، كي لا يكذب كشف الطبعة بقيمتها فيما ترحّل الخدمة بغير عملته.
    /// </summary>
    public Document BuyPrePublicationService(DateOnly date, string companyId, string branchId, string supplierId, string category, decimal net, EditionCostSheet costSheet, TaxCategory tax = TaxCategory.Exempt)
    {
        // This check runs before `Run` is entered, so a mismatched sheet throws without opening a
        // transaction or creating a document.
        if (costSheet.Currency != _currency)
        {
            throw new DomainException($"كشف تكلفة الطبعة بعملة ({costSheet.Currency}) تخالف عملة الشركة ({_currency}).");
        }

        return _transaction.Run("BuyPrePublicationService", () => BuyService(date, companyId, branchId, supplierId, category, net, costSheet, tax));
    }

    /// <summary>
    /// شراء خدمة لطبعة: يُنشأ المستند مرتبطًا بالطبعة ويُعتمد ويُرقَّم ويُرحَّل،
    /// ثم تُضاف الخدمة إلى كشف تكلفة الطبعة.
    /// </summary>
    private Document BuyService(DateOnly date, string companyId, string branchId, string supplierId, string category, decimal net, EditionCostSheet costSheet, TaxCategory tax)
    {
        // Creates the service invoice with the supplier as partner, linked to the edition whose
        // sheet is being charged.
        var document = _documents.Create("SRVINV", date, companyId, branchId, _currency, supplierId, editionId: costSheet.EditionId);
        // One line of quantity 1 priced at the net amount. Its tax rate comes from the tax
        // category, using the policy's default VAT rate where the category needs one.
        document.AddLine(new DocumentLine(category, 1, net, 0, TaxCategories.RateFor(tax, _policy.DefaultVatRate), tax));
        _documents.Approve(document);
        _documents.AssignNumber(document);
        // The event carries the document's computed Net, Tax and Gross plus the supplier as
        // partner. It is posted before `_documents.Post` because that call needs the entry number.
        var evt = new AccountingEvent("PrePublication.Service.Purchase", date, _currency, "Document", document.Id, $"{category} — {document.Number}", document.Number, supplierId)
            .With("Net", document.Net).With("Tax", document.Tax).With("Gross", document.Total);
        var entry = _posting.Post(evt);
        _documents.Post(document, entry.Number);

        // The sheet receives the pre-tax net, not the gross. For example, net 1000 at a 0.15 rate
        // posts Gross 1150, but adds 1000 to the edition's cost.
        costSheet.Add(category, net, true);
        return document;
    }

    // ---------------------------------------------------------------- ReceivePrintedBooks

    /// <summary>
    /// استلام طبع من جهة خارجية. تُحمّل تكلفة ما قبل النشر ضمن تكلفة المخزون —
    /// وإلا انقلبت هذه التكلفة خسارة لا تبرز عند البيع.
    /// </summary>
    public Document ReceivePrintedBooks(DateOnly date, string companyId, string branchId, string printerId, Edition edition, string warehouseId, decimal quantity, decimal printCost, decimal prePublicationToCapitalize, string? printOrderId = null)
    {
        // The caller supplies the edition object itself. The only consistency check left is the
        // print-order check inside `Receive`.
        return _transaction.Run("ReceivePrintedBooks", () =>
        {
            return Receive(date, companyId, branchId, printerId, edition, warehouseId, quantity, printCost, prePublicationToCapitalize, printOrderId, null);
        });
    }

    /// <summary>
    /// استلام بمعرّف الطبعة: تُحلّ الطبعة من المعرّف ثم يجري الاستلام عليها.
    /// </summary>
    /// <exception cref="DomainException">إذا كان أمر الطباعة على طبعةٍ أو مطبعةٍ أخرى.</exception>
    public Document ReceivePrintedBooks(DateOnly date, string companyId, string branchId, string printerId, string editionId, string warehouseId, decimal quantity, decimal printCost, decimal prePublicationToCapitalize, string? printOrderId = null)
    {
        // Resolves the edition inside the same transaction, using the print order and the quantity
        // as hints, before the shared receipt logic runs.
        return _transaction.Run("ReceivePrintedBooks", () =>
            Receive(date, companyId, branchId, printerId, PrintingOf(editionId, printOrderId, quantity), warehouseId, quantity,
                printCost, prePublicationToCapitalize, printOrderId, null));
    }

    /// <summary>
    /// الطبعة التي يدلّ عليها المعرّف: من الكتالوج إن عُرفت فيه، ثم طبعة أمر الطباعة إن كان صنفها هو المعرّف،
    /// ثم ما يُحلّ من المعرّف بالكمية المطلوبة.
    /// </summary>
    private Edition PrintingOf(string id, string? printOrderId, decimal quantity)
    {
        // A null id becomes an empty string. The catalog is tried first, so an id the catalog
        // knows always wins over the print order.
        string target = (id ?? "").Trim();
        PublishingCatalog? catalog = MasterData?.Catalog;
        if (catalog?.FindEdition(target) is { } snapshot) return snapshot;

        // If the given id is really the stock item code of the edition on the print order
        // (compared case-insensitively), that ordered edition is returned. This step needs the
        // catalog, so it is skipped when `MasterData` is unset.
        if (!string.IsNullOrWhiteSpace(printOrderId))
        {
            var order = _documents.Find(printOrderId.Trim());
            if (order?.EditionId is { } committed && catalog?.FindEdition(committed) is { } onOrder
                && string.Equals(onOrder.StockItemId, target, System.StringComparison.OrdinalIgnoreCase))
            {
                return onOrder;
            }
        }

        // The last resort passes a whole-number quantity, rounded up and at least 1. For example,
        // 0.4 becomes 1 and 250.2 becomes 251. It is called with `forNewOrder` false, since the
        // receipt is not a new order.
        return Printings.Resolve(target, catalog, _documents, MasterData, (int)System.Math.Ceiling(System.Math.Max(quantity, 1m)), forNewOrder: false);
    }

    /// <summary>
    /// استلام ما أثبته محضر عدٍّ: المطبعة من أمر الطباعة المشار إليه في المحضر، والمخزن من المحضر،
    /// ويرتبط الاستلام بالأمر وبالمحضر.
    /// </summary>
    public Document ReceiveCountedPrint(string countId, DateOnly date, string editionId, decimal quantity, decimal printCost, decimal prePublicationToCapitalize) =>
        _transaction.Run("ReceiveCountedPrint", () =>
        {
            // The count comes from `WarehouseOperations.AwaitingCount`. The print order is the
            // first referenced document whose type code is PRO; LINQ `First` throws if none
            // matches. The printer is that order's partner and the warehouse is the count's
            // location, each falling back to an empty string.
            var count = WarehouseOperations.AwaitingCount(_documents, countId, "PRO");
            var order = count.References.Select(_documents.Find).First(d => d?.Type.Code == "PRO")!;
            return Receive(date, count.CompanyId, count.BranchId, order.PartnerId ?? "", PrintingOf(editionId, order.Id, quantity), count.LocationId ?? "", quantity,
                printCost, prePublicationToCapitalize, order.Id, count.Id);
        });

    /// <inheritdoc cref="ReceiveCountedPrint(string,DateOnly,string,decimal,decimal,decimal)" />
    public Document ReceiveCountedPrint(string countId, DateOnly date, Edition edition, decimal quantity, decimal printCost, decimal prePublicationToCapitalize) =>
        _transaction.Run("ReceiveCountedPrint", () =>
        {
            // Same as the id overload, except that the edition is taken as given. `Receive` still
            // rejects it if it differs from the order's edition.
            var count = WarehouseOperations.AwaitingCount(_documents, countId, "PRO");
            var order = count.References.Select(_documents.Find).First(d => d?.Type.Code == "PRO")!;
            return Receive(date, count.CompanyId, count.BranchId, order.PartnerId ?? "", edition, count.LocationId ?? "", quantity,
                printCost, prePublicationToCapitalize, order.Id, count.Id);
        });

    /// <summary>
    /// Shared receipt logic for all four receiving entry points. `countId` is only non-null when
    /// the receipt comes from a count record.
    /// </summary>
    private Document Receive(DateOnly date, string companyId, string branchId, string printerId, Edition edition, string warehouseId, decimal quantity, decimal printCost, decimal prePublicationToCapitalize, string? printOrderId, string? countId)
    {
        // Pre-publication cost joins the receipt value only when the policy capitalizes it.
        // Otherwise the transfer amount is zero and the argument is ignored.
        decimal prePub = _policy.CapitalizesPrePublication ? prePublicationToCapitalize : 0m;
        // For example, print cost 5000 plus 1200 capitalized gives 6200, so 1000 copies carry a
        // unit price of 6.2 on the line. Without capitalization the value is 5000 and the unit
        // price 5.
        decimal received = _currency.Round(printCost + prePub);

        // أمر الطباعة المذكور يقيّد الاستلام: الطبعة ذاتها والجهة ذاتها. بغير هذا يُستلَم
        // بأمرٍ معتمد طبعٌ يخصّ شيئًا آخر.
        Document? order = null;
        // The checks run in order: the order must exist, be of type PRO with status Posted, and
        // name the same edition and printer. The id and partner comparisons ignore case.
        if (!string.IsNullOrWhiteSpace(printOrderId))
        {
            order = _documents.Find(printOrderId.Trim())
                ?? throw new DomainException($"أمر طباعة غير معرّف: {printOrderId}");
            if (order.Type.Code != "PRO" || order.Status != DocumentStatus.Posted)
            {
                throw new DomainException($"المستند {order.Number ?? order.Id} ليس أمر طباعة معتمدًا.");
            }

            if (!string.Equals(order.EditionId, edition.Id, System.StringComparison.OrdinalIgnoreCase))
            {
                throw new DomainException($"أمر الطباعة {order.Number} على طبعة أخرى.");
            }

            if (!string.Equals(order.PartnerId, printerId, System.StringComparison.OrdinalIgnoreCase))
            {
                throw new DomainException($"أمر الطباعة {order.Number} على مطبعة أخرى.");
            }
        }

        // إن نشأ الاستلام عن محضر عدّ (countId) ارتبط به كما يرتبط بأمر الطباعة.
        var document = _documents.Create("GRN", date, companyId, branchId, _currency, printerId, editionId: edition.Id);
        // References are added in a fixed order, print order first and then count, before
        // approval.
        if (order is not null) document.ReferenceTo(order.Id);
        if (countId is not null) document.ReferenceTo(countId);
        // A zero quantity gives a zero unit price instead of dividing by zero.
        document.AddLine(new DocumentLine(edition.StockItemId, quantity, quantity == 0 ? 0 : received / quantity));
        _documents.Approve(document);
        _documents.AssignNumber(document);

        // Stock is received at the full rounded value, including any capitalized pre-publication
        // cost, and tied to this document's id.
        _inventory.Receive(date, edition.StockItemId, warehouseId, quantity, received, "Document", document.Id, "استلام طبعة " + edition.Name);

        // `Cost` is the total, split into `PrintCost` and `PrePublicationTransfer` so posting can
        // separate them. Unlike the invoice event, no partner is passed here.
        var evt = new AccountingEvent("Printing.External.Receipt", date, _currency, "Document", document.Id, "استلام طبعة " + edition.Name, document.Number)
            .With("Cost", received)
            .With("PrintCost", printCost)
            .With("PrePublicationTransfer", prePub);
        var entry = _posting.Post(evt);
        _documents.Post(document, entry.Number);
        return document;
    }

    /// <summary>
    /// فاتورة الجهة الخارجية، مرتبطة بمستند الاستلام. هنا تقع الذمّة.
    /// </summary>
    public Document ReceivePrinterInvoice(DateOnly date, string companyId, string branchId, string printerId, decimal net, string grnDocumentId, TaxCategory tax = TaxCategory.Exempt)
    {
        // The printer invoice is a separate act from the receipt. It links to the receipt only
        // through a reference to the given receipt id, and carries the printer as partner on the
        // event.
        return _transaction.Run("ReceivePrinterInvoice", () =>
        {
            var document = _documents.Create("PINV", date, companyId, branchId, _currency, printerId);
            // Uses the fixed item code PRINTING with quantity 1 priced at net. Tax comes from the
            // category, as in service purchases.
            document.AddLine(new DocumentLine("PRINTING", 1, net, 0, TaxCategories.RateFor(tax, _policy.DefaultVatRate), tax));
            document.ReferenceTo(grnDocumentId);
            _documents.Approve(document);
            _documents.AssignNumber(document);

            var evt = new AccountingEvent("Printing.External.SupplierInvoice", date, _currency, "Document", document.Id, "فاتورة مطبعة " + document.Number, document.Number, printerId)
                .With("Net", document.Net).With("Tax", document.Tax).With("Gross", document.Total);
            var entry = _posting.Post(evt);
            _documents.Post(document, entry.Number);
            return document;
        });
    }

    // ---------------------------------------------------------------- SellCash

    public (Document Document, decimal Cost) SellCash(DateOnly date, string companyId, string branchId, string customerId, Edition edition, string warehouseId, decimal quantity, decimal unitPrice)
    {
        // Sale lines always use the policy's default VAT rate; this method has no tax-category
        // argument.
        return _transaction.Run("SellCash", () =>
        {
            var document = _documents.Create("SINV", date, companyId, branchId, _currency, customerId);
            document.AddLine(new DocumentLine(edition.StockItemId, quantity, unitPrice, 0, _policy.DefaultVatRate));
            _documents.Approve(document);
            _documents.AssignNumber(document);

            var evt = new AccountingEvent("Sale.Cash", date, _currency, "Document", document.Id, "فاتورة بيع " + document.Number, document.Number)
                .With("Net", document.Net).With("Tax", document.Tax).With("Gross", document.Total);
            // The revenue entry is posted first. Its number is the one later stored on the
            // document.
            var entry = _posting.Post(evt);

            // التكلفة من المخزون وقت الإصدار — لا تقدير.
            decimal cost = _inventory.Issue(date, edition.StockItemId, warehouseId, quantity, "Document", document.Id, "صرف مبيعات " + document.Number);
            _posting.Post(new AccountingEvent("Sale.COGS", date, _currency, "Document", document.Id, "تكلفة مبيعات " + document.Number, document.Number).With("Cost", cost));

            _documents.Post(document, entry.Number);
            return (document, cost);
        });
    }

    // ---------------------------------------------------------------- Consignment

    public Document DeliverOnConsignment(DateOnly date, string companyId, string branchId, string distributorId, Edition edition, string fromWarehouseId, string consignmentLocationId, decimal quantity)
    {
        // A consignment delivery moves stock between locations without a sale. The line carries
        // price 0, and the posting uses the value the transfer reports.
        return _transaction.Run("DeliverOnConsignment", () =>
        {
            var document = _documents.Create("CDLV", date, companyId, branchId, _currency, distributorId);
            document.AddLine(new DocumentLine(edition.StockItemId, quantity, 0));
            _documents.Approve(document);
            _documents.AssignNumber(document);

            decimal value = _inventory.Transfer(date, edition.StockItemId, fromWarehouseId, consignmentLocationId, quantity, "Document", document.Id, "تسليم أمانة " + document.Number);

            var entry = _posting.Post(new AccountingEvent("Consignment.Delivery", date, _currency, "Document", document.Id, "تسليم أمانة للموزع " + distributorId, document.Number).With("Cost", value));
            _documents.Post(document, entry.Number);
            return document;
        });
    }

    /// <summary>تقرير مبيعات الموزع من الأمانة — الإقرار الذي تُبنى عليه النسبة.</summary>
    public (Document Document, decimal Net, decimal Cost, decimal Commission) ReportConsignmentSale(DateOnly date, string companyId, string branchId, string distributorId, Edition edition, string consignmentLocationId, decimal quantity, decimal unitPrice, decimal commissionRate)
    {
        // Stock is issued from the consignment location, where `DeliverOnConsignment` placed it.
        // The sale line uses the default VAT rate.
        return _transaction.Run("ReportConsignmentSale", () =>
        {
            var document = _documents.Create("CSAL", date, companyId, branchId, _currency, distributorId);
            document.AddLine(new DocumentLine(edition.StockItemId, quantity, unitPrice, 0, _policy.DefaultVatRate));
            _documents.Approve(document);
            _documents.AssignNumber(document);

            decimal cost = _inventory.Issue(date, edition.StockItemId, consignmentLocationId, quantity, "Document", document.Id, "بيع من الأمانة " + document.Number);
            // Commission is a fraction of the pre-tax net, rounded in the company currency. For
            // example, net 2000 at 0.25 gives 500.
            decimal commission = _currency.Round(document.Net * commissionRate);

            // One event carries revenue, tax, gross, cost and commission together, with the
            // distributor as partner, so a single entry records the whole reported sale.
            var evt = new AccountingEvent("Consignment.Sale", date, _currency, "Document", document.Id, "مبيعات الموزع " + distributorId, document.Number, distributorId)
                .With("Net", document.Net)
                .With("Tax", document.Tax)
                .With("Gross", document.Total)
                .With("Cost", cost)
                .With("Commission", commission);
            var entry = _posting.Post(evt);
            _documents.Post(document, entry.Number);
            // Returns the net, the cost and the commission alongside the document.
            return (document, document.Net, cost, commission);
        });
    }

    /// <summary>
    /// Mirrors `DeliverOnConsignment` in the opposite direction: stock moves from the consignment
    /// location back to a warehouse, and the posting uses the value the transfer reports.
    /// </summary>
    public Document ReturnFromConsignment(DateOnly date, string companyId, string branchId, string distributorId, Edition edition, string consignmentLocationId, string warehouseId, decimal quantity)
    {
        return _transaction.Run("ReturnFromConsignment", () =>
        {
            var document = _documents.Create("CRET", date, companyId, branchId, _currency, distributorId);
            document.AddLine(new DocumentLine(edition.StockItemId, quantity, 0));
            _documents.Approve(document);
            _documents.AssignNumber(document);

            decimal value = _inventory.Transfer(date, edition.StockItemId, consignmentLocationId, warehouseId, quantity, "Document", document.Id, "ارتجاع أمانة " + document.Number);
            var entry = _posting.Post(new AccountingEvent("Consignment.Return", date, _currency, "Document", document.Id, "ارتجاع من الموزع " + distributorId, document.Number).With("Cost", value));
            _documents.Post(document, entry.Number);
            return document;
        });
    }

    // ---------------------------------------------------------------- WriteOff

    public Document WriteOff(DateOnly date, string companyId, string branchId, Edition edition, string warehouseId, decimal quantity, string reason)
    {
        // A standalone write-off, with no request to reference.
        return _transaction.Run("WriteOff", () => WriteOffItem(date, companyId, branchId, edition.StockItemId, warehouseId, quantity, reason, null));
    }

    /// <summary>
    /// تنفيذ طلب هالكٍ أُقرَّ: تُصرَف بنوده من مخزنه، كل بند بمستند تسوية مرتبط بالطلب،
    /// ثم يُرقَّم الطلب ويُرحَّل.
    /// </summary>
    public Document PostWriteOffRequest(string requestId, DateOnly date)
    {
        // The request comes from `WarehouseOperations.AwaitingWriteOff` and must name a location.
        // Access to that location is authorized before any line is issued.
        return _transaction.Run("PostWriteOffRequest", () =>
        {
            var request = WarehouseOperations.AwaitingWriteOff(_documents, requestId);
            var location = request.LocationId
                ?? throw new DomainException($"طلب الهالك {request.Id} بلا مخزن.");
            _transaction.AuthorizeLocation("PostWriteOffRequest", location);
            string reason = WarehouseOperations.ReasonOf(request);

            // كل بند يُصرَف من مخزن الطلب ذاته.
            foreach (var line in request.Lines)
            {
                // Each line becomes its own ADJ document and its own posting, all sharing the
                // request's reason and referencing the request. A request with no lines is still
                // numbered and posted.
                WriteOffItem(date, request.CompanyId, request.BranchId, line.ItemId, location, line.Quantity, reason, request.Id);
            }

            _documents.AssignNumber(request);
            // The request itself is posted without an entry number; its accounting lives in the
            // per-line adjustments.
            _documents.Post(request);
            return request;
        });
    }

    /// <summary>يصرف بندًا من المخزون ويقيده هالكًا — مشتركٌ بين الهالك المنفرد وبنود طلب الهالك.</summary>
    private Document WriteOffItem(DateOnly date, string companyId, string branchId, string itemId, string warehouseId, decimal quantity, string reason, string? requestId)
    {
        // Adjustments carry no partner and a zero-priced line. The value comes from the inventory
        // issue and is posted as the write-off cost.
        var document = _documents.Create("ADJ", date, companyId, branchId, _currency);
        if (requestId is not null) document.ReferenceTo(requestId);
        document.AddLine(new DocumentLine(itemId, quantity, 0));
        _documents.Approve(document);
        _documents.AssignNumber(document);

        decimal cost = _inventory.Issue(date, itemId, warehouseId, quantity, "Document", document.Id, "هالك: " + reason);
        var entry = _posting.Post(new AccountingEvent("Inventory.WriteOff", date, _currency, "Document", document.Id, "هالك: " + reason, document.Number).With("Cost", cost));
        _documents.Post(document, entry.Number);
        return document;
    }

    // ---------------------------------------------------------------- Royalty

    /// <summary>
    /// استحقاق نسبة المؤلف على أساس صافي المبيعات. يُنشأ مستندٌ للمؤلف بعينه،
    /// ولا يُرحَّل قيدٌ إلا إن كانت النسبة المستحقة موجبة.
    /// </summary>
    /// <exception cref="DomainException">إذا كان الأساس سالبًا أو لم تكن النسبة كسرًا بين صفر وواحد.</exception>
    public (Document Document, decimal Royalty) AccrueRoyalty(DateOnly date, string companyId, string branchId, string authorId, decimal netSalesBase, decimal rate)
    {
        // Validation runs inside the transaction but before any document is created. A zero base
        // is allowed, while the rate must lie strictly between 0 and 1.
        return _transaction.Run("AccrueRoyalty", () =>
        {
            if (netSalesBase < 0) throw new DomainException("أساس الاحتساب لا يكون سالبًا.");
            if (rate <= 0 || rate >= 1) throw new DomainException("نسبة المؤلف كسر بين صفر وواحد (0.10 تعني عشرة بالمائة).");

            // Rounded in the company currency. For example, a base of 12345.67 at 0.10 gives
            // 1234.567 before rounding. A small enough base can round to zero.
            decimal royalty = _currency.Round(netSalesBase * rate);
            var document = _documents.Create("ROY", date, companyId, branchId, _currency, authorId);
            document.AddLine(new DocumentLine("ROYALTY", 1, royalty));
            _documents.Approve(document);
            _documents.AssignNumber(document);

            long? number = null;
            // When the royalty is zero, the document is still created and posted, but with a null
            // entry number and no accounting event.
            if (royalty > 0)
            {
                var fact = new AccountingEvent("Royalty.Accrual", date, _currency, "Document", document.Id, "استحقاق نسبة المؤلف " + authorId, document.Number, authorId)
                    .With("Amount", royalty);
                number = _posting.Post(fact).Number;
            }

            _documents.Post(document, number);
            return (document, royalty);
        });
    }
}
