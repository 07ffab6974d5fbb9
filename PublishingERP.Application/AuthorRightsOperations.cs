/*
 * Accrues the one-time payment of a lump-sum author contract as a posted royalty document and its
 * matching journal entry. AccrueLumpSum runs its steps through the unit of work. It checks the
 * contract's kind and activity, uses LumpSumAccrual to refuse a second accrual, then creates,
 * approves and numbers the document. It posts the Royalty.Accrual event next and finally marks the
 * document posted with the resulting entry's number.
 */
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>حقوق المؤلفين التشغيلية: الدفعة الواحدة التي يصرفها قسم الحقوق.</summary>
public sealed class AuthorRightsOperations
{
    /// <summary>
    /// Document type code shared by creation and by the duplicate lookup; changing it hides earlier
    /// accruals from that lookup.
    /// </summary>
    public const string AccrualType = "ROY";

    private readonly PublishingCatalog _catalog;
    private readonly DocumentService _documents;
    private readonly PostingEngine _posting;
    private readonly UnitOfWork _transaction;
    private readonly Currency _currency;
    private readonly string _companyId;
    private readonly string _branchId;

    public AuthorRightsOperations(PublishingCatalog catalog, DocumentService documents, PostingEngine posting, UnitOfWork transaction, Currency currency, string companyId, string branchId)
    {
        _catalog = catalog;
        _documents = documents;
        _posting = posting;
        _transaction = transaction;
        _currency = currency;
        _companyId = companyId;
        _branchId = branchId;
    }

    /// <summary>دفعة استحقاق حقوق العقد، إن استُحقّت من قبل — الدفعة الواحدة تُستحق مرة.</summary>
    public Document? LumpSumAccrual(string contractId) =>
        _documents.All.FirstOrDefault(d =>
            d.Type.Code == AccrualType &&
            d.Status == DocumentStatus.Posted &&
            d.Lines.Any(l => string.Equals(l.ItemId, contractId, StringComparison.OrdinalIgnoreCase)));

    public Document AccrueLumpSum(DateOnly date, string contractId) =>
        _transaction.Run("AccrueLumpSum", () =>
        {
            var contract = _catalog.GetContract(contractId);
            if (contract.Kind != AuthorContractKind.LumpSum)
                throw new DomainException($"العقد {contract.Id} عقد نسبة؛ يُستحق من شاشة استحقاق النسبة لا دفعةً واحدة.");
            if (!contract.IsActive)
                throw new DomainException($"العقد {contract.Id} موقوف؛ لا تُستحق دفعته.");

            // Only a posted ROY document with a line carrying this contract id, compared
            // case-insensitively, blocks the accrual; a created but unposted one does not.
            if (LumpSumAccrual(contract.Id) is { } done)
                throw new DomainException($"دفعة العقد {contract.Id} استُحقّت من قبل بالمستند {done.Number}؛ الدفعة الواحدة لا تُستحق مرتين.");

            var accrual = _documents.Create(AccrualType, date, _companyId, _branchId, _currency, contract.AuthorPartyCode);
            // The contract id goes in as the line's item id, which is exactly what the duplicate
            // lookup matches on: one unit at the lump-sum price, tax exempt.
            accrual.AddLine(new DocumentLine(contract.Id, 1m, contract.LumpSum, 0m, 0m, TaxCategory.Exempt));
            _documents.Approve(accrual);
            // Numbering must precede posting because the accounting event records accrual.Number
            // as its reference.
            _documents.AssignNumber(accrual);

            // The Amount value feeds both Royalty.Accrual lines in the matrix: a lump sum of 5,000
            // debits Expense.Royalty 5,000 and credits Liability.Royalty 5,000.
            var entry = _posting.Post(new AccountingEvent("Royalty.Accrual", date, _currency, "Document", accrual.Id, "دفعة حقوق العقد " + contract.Id, accrual.Number, contract.AuthorPartyCode)
                .With("Amount", contract.LumpSum));
            _documents.Post(accrual, entry.Number);
            return accrual;
        });
}

/// <summary>سطر كشف بنك خام كما يُستورد من ملف البنك.</summary>
public sealed record BankStatementLine(DateOnly Date, string Reference, string Description, decimal Debit, decimal Credit)
{
    /// <summary>الأثر الصافي على الرصيد: موجب زيادة، سالب نقصان.</summary>
    public decimal Signed => Debit - Credit;
}
