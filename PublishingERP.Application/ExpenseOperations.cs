/*
 * Records an operating expense invoice as a document plus one journal entry inside a single
 * unit-of-work run, and lists posted expense invoices with their amounts recomputed from their
 * entries. Expense checks the header, creates the document, then adds one debit per expense row,
 * an optional input-tax debit, and a single credit for the gross to either the chosen treasury
 * account or the mapped payables account. Approval, numbering, posting and stamping the entry
 * number back on the document run last, in that order. Expenses reads each posted invoice's entry
 * through a ledger supplied by the caller.
 */
using PublishingERP.Domain;

namespace PublishingERP.Application;

/// <summary>
/// المشتريات والمصروفات التشغيلية: فاتورة مصروف تُرحَّل في قيد واحد.
/// <para>
/// كل سطر مدين لحساب مصروف قابل للترحيل، والضريبة مدينة لحساب ضريبة المدخلات،
/// والمقابل دائن لحساب الموردين في الفاتورة الآجلة أو لحساب نقدية في الفاتورة النقدية.
/// </para>
/// </summary>
public sealed class ExpenseOperations
{
    /// <summary>بادئة مستند فاتورة المصروف.</summary>
    public const string InvoiceType = "EXP";

    /// <summary>نوع الحدث الذي يُرحَّل به قيد فاتورة المصروف.</summary>
    public const string EventType = "Expense.Purchase";

    /// <summary>
    /// Set once by the constructor; every document, journal line and Money amount uses _currency
    /// and its code, and every document gets _companyId and _branchId.
    /// </summary>
    private readonly DocumentService _documents;
    private readonly PostingEngine _posting;
    private readonly ChartOfAccounts _chart;
    private readonly AccountMapping _mapping;
    private readonly PartyRegistry _parties;
    private readonly UnitOfWork _transaction;
    private readonly AccountingPolicy _policy;
    private readonly Currency _currency;
    private readonly string _companyId;
    private readonly string _branchId;

    public ExpenseOperations(DocumentService documents, PostingEngine posting, ChartOfAccounts chart,
                             AccountMapping mapping, PartyRegistry parties, UnitOfWork transaction,
                             AccountingPolicy policy, Currency baseCurrency, string companyId, string branchId)
        => (_documents, _posting, _chart, _mapping, _parties, _transaction, _policy, _currency, _companyId, _branchId)
            = (documents, posting, chart, mapping, parties, transaction, policy, baseCurrency, companyId, branchId);

    /// <summary>نسبة الضريبة منشورة من <see cref="AccountingPolicy.DefaultVatRate"/>.</summary>
    public decimal VatRate => _policy.DefaultVatRate;

    /// <summary>حسابات المصروفات القابلة للترحيل.</summary>
    public IReadOnlyList<Account> ExpenseAccounts() => AccountSets.Expenses(_chart, _mapping);

    /// <summary>حسابات النقدية والبنوك القابلة للترحيل، يُدفع منها المصروف النقدي.</summary>
    public IReadOnlyList<Account> TreasuryAccounts() => AccountSets.Treasury(_chart, _mapping, _posting);

    /// <summary>
    /// فاتورة مصروف وترحيلها في معاملة واحدة: تُعتمد الفاتورة وتُرقَّم ويُرحَّل قيدها ثم
    /// تُختم برقم القيد.
    /// <para>
    /// الفاتورة الآجلة على مورد دائنها حساب الموردين مع رمز المورد، والفاتورة النقدية
    /// دائنها حساب النقدية المختار.
    /// </para>
    /// </summary>
    public (Document Document, JournalEntry Entry) Expense(ExpenseInvoice inv)
        => _transaction.Run("Expense", () =>
        {
            // These header checks run before the document is created. Row checks run only after it
            // exists.
            if (string.IsNullOrWhiteSpace(inv.Description))
                throw new DomainException("بيان المصروف مطلوب.");
            var description = inv.Description.Trim();

            if (inv.Lines.Count == 0)
                throw new DomainException("الفاتورة بلا سطور.");
            if (inv.Tax < 0)
                throw new DomainException("الضريبة لا تكون سالبة.");

            var party = string.IsNullOrWhiteSpace(inv.SupplierCode) ? null : inv.SupplierCode.Trim();
            var treasury = string.IsNullOrWhiteSpace(inv.TreasuryAccount) ? null : inv.TreasuryAccount.Trim();
            // Exactly one of supplier code and treasury account must be given. For example,
            // supplier "S1" with no treasury makes a credit invoice, while both set or both blank
            // is rejected.
            if ((treasury != null) == (party != null))
                throw new DomainException("المصروف إما نقدي من حساب نقدية وإما آجل على مورد، لا الاثنين ولا غيرهما.");
            // The treasury code is matched case-insensitively, and the credit line uses the
            // code stored in the chart.
            if (treasury != null)
                treasury = TreasuryAccounts().FirstOrDefault(a => string.Equals(a.Code, treasury, StringComparison.OrdinalIgnoreCase))?.Code
                    ?? throw new DomainException($"الحساب «{treasury}» ليس حساب نقدية.");
            if (party != null)
            {
                // The supplier must be registered and active. The trimmed input code, not
                // registered.Code, is what goes on the document and on the credit line.
                var registered = _parties.Find(party)
                    ?? throw new DomainException($"طرف غير معرّف: {party}");
                if (!registered.IsActive)
                    throw new DomainException($"الطرف {registered.Code} موقوف؛ لا يُستعمل في فاتورة جديدة.");
            }

            var expenses = ExpenseAccounts();
            // Blank reference gives an empty suffix; otherwise " — " plus the trimmed reference is
            // appended to the credit line and entry descriptions.
            var reference = string.IsNullOrWhiteSpace(inv.Reference) ? "" : $" — {inv.Reference.Trim()}";

            var doc = _documents.Create(InvoiceType, inv.Date, _companyId, _branchId, _currency,
                                        partnerId: party);

            var journal = new List<JournalLine>();
            decimal net = 0m;
            for (int i = 0; i < inv.Lines.Count; i++)
            {
                var row = inv.Lines[i];
                var line = i + 1;
                var code = (row.AccountCode ?? "").Trim();

                // The row's code is swapped for the chart's stored spelling, matched
                // case-insensitively. A null code becomes empty and fails here.
                code = expenses.FirstOrDefault(a => string.Equals(a.Code, code, StringComparison.OrdinalIgnoreCase))?.Code
                    ?? throw new DomainException($"السطر {line}: «{code}» ليس حساب مصروف يقبل الترحيل.");
                if (row.Amount <= 0)
                    throw new DomainException($"السطر {line}: المبلغ موجب.");
                // Row amounts are rejected, not rounded, when they carry more precision than the
                // currency. With two-place rounding, 10.005 fails while 10.01 passes.
                if (_currency.Round(row.Amount) != row.Amount)
                    throw new DomainException($"السطر {line}: المبلغ بدقة تتجاوز خانات {_currency.Code}.");

                net += row.Amount;

                doc.AddLine(new DocumentLine(code, 1m, row.Amount, 0m, 0m));

                // A row without its own description takes the trimmed invoice description.
                journal.Add(new JournalLine(code, Side.Debit, new Money(row.Amount, _currency.Code),
                                            string.IsNullOrWhiteSpace(row.Description) ? description : row.Description.Trim()));
            }

            // Unlike row amounts, tax is rounded silently. A tax that rounds to zero adds no tax
            // line, so the input-tax mapping is then not required.
            var tax = _currency.Round(inv.Tax);
            if (tax > 0m)
            {
                if (!_mapping.IsMapped("Tax.Input"))
                    throw new DomainException(
                        "حساب ضريبة المدخلات غير مربوط؛ اربطه أو اكتب الضريبة صفرًا.");

                journal.Add(new JournalLine(_mapping.Resolve("Tax.Input"), Side.Debit,
                                            new Money(tax, _currency.Code), description));
            }

            // Net is a sum of already-rounded rows and tax is rounded, so the credit equals the
            // debits. For example, rows 100 and 50 with tax 22.5 give a credit of 172.5.
            var gross = net + tax;
            string counter;
            if (treasury == null)
            {
                if (!_mapping.IsMapped("AP.Trade"))
                    throw new DomainException("حساب الموردين غير مربوط.");
                counter = _mapping.Resolve("AP.Trade");
            }
            else
            {
                counter = treasury;
            }

            // Only a payables credit carries the supplier code; a treasury credit gets no party.
            journal.Add(new JournalLine(counter, Side.Credit,
                                        new Money(gross, _currency.Code), description + reference,
                                        treasury != null ? null : party));

            // Numbering follows approval so the entry can carry doc.Number, and the document is
            // marked posted only after PostLines returns the entry number.
            _documents.Approve(doc);
            _documents.AssignNumber(doc);
            var entry = _posting.PostLines(inv.Date, _currency, "Document", doc.Id, doc.Number,
                                           description + reference, journal, EventType);
            _documents.Post(doc, entry.Number);

            return (doc, entry);
        });

    /// <summary>
    /// سجل المصروفات: كل فاتورة مصروف مرحّلة (بادئة <see cref="InvoiceType"/>) مع
    /// صافيها وضريبتها وإجماليها المحسوب من قيدها، الأحدث قيدًا أولًا.
    /// </summary>
    public IReadOnlyList<ExpenseRow> Expenses(Ledger ledger)
        => _documents.All
            .Where(d => d.Type.Code == InvoiceType && d.JournalEntryNumber is not null)
            .OrderByDescending(d => d.JournalEntryNumber)
            .Select(d =>
            {
                // Net comes from the document lines and gross from the entry's credit total, with
                // tax as their difference. A credit total of 172.5 with net 150 shows tax 22.5. A
                // missing partner marks the row as cash.
                var entry = ledger.Get(d.JournalEntryNumber!.Value);

                var net = d.Lines.Sum(l => l.Net(d.Currency));
                var creditSide = entry.Lines.Where(l => l.Side == Side.Credit).Sum(l => l.Amount.Amount);

                return new ExpenseRow(d.Id, d.Number ?? "", d.Date, d.PartnerId, d.PartnerId is null,
                                      entry.Description, net, creditSide - net, creditSide, entry.Number);
            })
            .ToList();
}
