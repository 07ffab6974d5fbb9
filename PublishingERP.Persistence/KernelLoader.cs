using System.Data.Common;
using PublishingERP.Domain;

namespace PublishingERP.Persistence;

/// <summary>
/// Reads a company back from the store: every table that <see cref="PostgresStore.CreateCompany"/>
/// and <see cref="PostgresStore.Commit"/> write, each loaded as the component's accepted state, so a
/// company just opened reports no changes. Plain queries only, no transaction, so a recorded
/// <see cref="QuerySnapshot"/> can answer the same load on a replica.
/// </summary>
public static class KernelLoader
{
    /// <summary>The one company the store holds, or null when first-run setup has not run yet.</summary>
    public static string? SingleCompanyId(PostgresStore store)
    {
        using var c = store.Open();
        // More than one settings row is not a store this program made, and fails here.
        return c.Query("select company_id from company_settings", r => r.Str("company_id")).SingleOrDefault();
    }

    /// <summary>
    /// The company's whole kernel. Services that stamp their work (documents, stock) share the
    /// session's audit context.
    /// </summary>
    public static LoadedKernel Load(PostgresStore store, string companyId, AuditContext audit)
    {
        using var c = store.Open();
        var settings = c.Query("""
            select base_currency, prepublication_policy, default_vat_rate, company_name, branch_id, country_code
              from company_settings where company_id = @id
            """, r => (Currency: r.Str("base_currency"), Policy: r.Str("prepublication_policy"), Vat: r.Dec("default_vat_rate"),
                Name: r.NullableString("company_name"), Branch: r.NullableString("branch_id"), Country: r.NullableString("country_code")),
            ("id", companyId));
        // A missing settings row stops the load before any other table is read.
        if (settings.Count == 0) throw new DomainException("لا شركة بالرمز " + companyId + " في قاعدة البيانات.");
        var s = settings[0];

        // Codes match without regard to case, so two stored codes that differ only in case make
        // ToDictionary throw. A currency code not in this table, whether the base or a document's,
        // fails the whole load through CurrencyOf.
        var currencies = c.Query("select code, decimals from currencies",
                r => new Currency(r.Str("code"), r.GetInt16(r.GetOrdinal("decimals"))))
            .ToDictionary(x => x.Code, StringComparer.OrdinalIgnoreCase);
        Currency CurrencyOf(string code) =>
            currencies.TryGetValue(code, out var cur) ? cur : throw new DomainException("عملة غير معرّفة في القاعدة: " + code);
        var baseCurrency = CurrencyOf(s.Currency);
        // Enum.Parse is case-sensitive and throws on a stored name the enum lacks. This holds for
        // every enum column read below.
        var policy = new AccountingPolicy(Enum.Parse<PrePublicationCostPolicy>(s.Policy), s.Vat);

        var chart = new ChartOfAccounts();
        // Accounts are added in code order, so the chart receives them in the same order on every
        // load. AcceptChanges then marks them as the accepted state, and a fresh load shows no
        // pending change.
        foreach (var a in c.Query("select code, name, type, is_postable, parent_code, name_en from accounts order by code",
                     r => new Account(r.Str("code"), r.Str("name"), Enum.Parse<AccountType>(r.Str("type")), r.Bool("is_postable"),
                         r.NullableString("parent_code"), r.NullableString("name_en"))))
            chart.Add(a);
        ((IChangeTracking)chart).AcceptChanges();

        var mapping = new AccountMapping();
        foreach (var (role, account) in c.Query("select role, account_code from account_mappings",
                     r => (r.Str("role"), r.Str("account_code"))))
            mapping.Map(role, account);

        var calendar = new FiscalCalendar();
        // Periods arrive in year and month order, and audit events in sequence order below.
        calendar.Load(c.Query("select year, month, is_closed from fiscal_periods order by year, month",
            r => (r.Int("year"), r.Int("month"), r.Bool("is_closed"))));

        var log = new AuditLog();
        log.Load(c.Query("select sequence, user_id, at_utc, action, target_type, target_id, detail from audit_events order by sequence",
            r => new AuditEvent(r.Long("sequence"), new AuditStamp(r.Str("user_id"), r.Utc("at_utc")), r.Str("action"),
                r.Str("target_type"), r.NullableString("target_id"), r.NullableString("detail"))));

        var ledger = new Ledger();
        // A line's amount is in its entry's currency; request lines of an entry not stored take the base.
        JournalLine Line(DbDataReader r) => new(r.Str("account_code"), r.Str("side") == "D" ? Side.Debit : Side.Credit,
            new Money(r.Dec("amount"), r.NullableString("currency") ?? baseCurrency.Code), r.NullableString("description"),
            r.NullableString("party_code"));
        // Lines are grouped by entry in line_no order before the entries are built. Each entry
        // then gets its lines in stored order, and an entry with no lines gets an empty list from
        // the lookup rather than an error. A side other than "D" reads as credit.
        var entryLines = c.Query("""
            select l.entry_number, l.account_code, l.side, l.amount, l.description, l.party_code, e.currency
              from journal_lines l join journal_entries e on e.number = l.entry_number
             order by l.entry_number, l.line_no
            """, r => (Entry: r.Long("entry_number"), Line: Line(r))).ToLookup(x => x.Entry, x => x.Line);
        var entries = c.Query("""
            select number, entry_date, source_type, source_id, document_number, description, reversal_of, posted_by, posted_at,
                   status, revision
              from journal_entries order by number
            """, r =>
            {
                var number = r.Long("number");
                var entry = new JournalEntry(number, r.Date("entry_date"), r.NullableString("source_type"), r.NullableString("source_id"),
                    r.NullableString("document_number"), r.NullableString("description"), entryLines[number].ToList(),
                    r.Stamp("posted_by", "posted_at")!)
                {
                    ReversalOfEntryNumber = r.NullableLong("reversal_of"),
                };
                // Status and revision come from the row and are set after construction, not worked
                // out from the lines.
                entry.Rehydrate(Enum.Parse<EntryStatus>(r.Str("status")), r.Int("revision"));
                return entry;
            });
        // Revision lines are keyed by the pair (entry, revision) and take the currency of their
        // entry through the join.
        var revisionLines = c.Query("""
            select l.entry_number, l.revision, l.account_code, l.side, l.amount, l.description, l.party_code, e.currency
              from journal_revision_lines l join journal_entries e on e.number = l.entry_number
             order by l.entry_number, l.revision, l.line_no
            """, r => (Key: (r.Long("entry_number"), r.Int("revision")), Line: Line(r))).ToLookup(x => x.Key, x => x.Line);
        var revisions = c.Query("""
            select entry_number, revision, kind, previous_description, reason, by_user, at_utc, requested_by
              from journal_revisions
            """, r => new JournalRevision(r.Long("entry_number"), r.Int("revision"), Enum.Parse<EntryRevisionKind>(r.Str("kind")),
                r.NullableString("previous_description"), revisionLines[(r.Long("entry_number"), r.Int("revision"))].ToList(),
                r.NullableString("reason"), r.Stamp("by_user", "at_utc")!, r.NullableString("requested_by")));
        // The ledger gets entries and revisions together, after both are fully built.
        ledger.Load(entries, revisions);

        // The left join keeps lines of a request whose entry is not stored. Their currency is
        // null, so Line gives them the base currency.
        var requestLines = c.Query("""
            select l.request_id, l.account_code, l.side, l.amount, l.description, l.party_code, e.currency
              from journal_request_lines l join journal_requests q on q.id = l.request_id
              left join journal_entries e on e.number = q.entry_number
             order by l.request_id, l.line_no
            """, r => (Request: r.Long("request_id"), Line: Line(r))).ToLookup(x => x.Request, x => x.Line);
        var requests = new EntryRequestBook();
        requests.Load(c.Query("""
            select id, entry_number, kind, description, line_count, reason, requested_by, requested_at, status, decided_by,
                   decided_at, reject_reason
              from journal_requests
            """, r => new EntryRequest(r.Long("id"), r.Long("entry_number"), Enum.Parse<EntryRequestKind>(r.Str("kind")),
                r.NullableString("description"),
                // A request stored with no lines had none (a cancellation asks for no new lines).
                r.Int("line_count") == 0 ? null : requestLines[r.Long("id")].ToList(),
                r.NullableString("reason"), r.Stamp("requested_by", "requested_at")!, Enum.Parse<EntryRequestStatus>(r.Str("status")),
                r.Stamp("decided_by", "decided_at"), r.NullableString("reject_reason"))));

        var parties = new PartyRegistry();
        // Roles are stored as the integer value of the PartyRoles flags.
        parties.Load(c.Query("select code, name, roles, tax_number, phone, email, address, is_active, name_en from parties",
            r => new Party(r.Str("code"), r.Str("name"), (PartyRoles)r.Int("roles"), r.NullableString("tax_number"),
                r.NullableString("phone"), r.NullableString("email"), r.NullableString("address"), r.Bool("is_active"),
                r.NullableString("name_en"))));

        var inventory = new InventoryEngine(baseCurrency, audit);
        // Items and locations are registered first, because the bins, moves and totals loaded
        // after them name both by id.
        foreach (var i in c.Query("""
                     select id, name, kind, edition_id, unit, sale_price, isbn, is_active, name_en, carton_quantity from stock_items
                     """, r => new StockItem(r.Str("id"), r.Str("name"), Enum.Parse<StockItemKind>(r.Str("kind")),
                         r.NullableString("edition_id"), r.NullableString("unit"), r.NullableDec("sale_price"), r.NullableString("isbn"),
                         r.Bool("is_active"), r.NullableString("name_en"), r.NullableInt("carton_quantity"))))
            inventory.Register(i);
        foreach (var l in c.Query("select id, name, kind, partner_id, name_en from stock_locations",
                     r => new StockLocation(r.Str("id"), r.Str("name"), Enum.Parse<LocationKind>(r.Str("kind")),
                         r.NullableString("partner_id"), r.NullableString("name_en"))))
            inventory.Register(l);
        inventory.LoadBins(c.Query("select location_id, item_id, bin from item_bins",
            r => new ItemBin(r.Str("location_id"), r.Str("item_id"), r.NullableString("bin"))));
        // Moves are replayed in seq order. The stored per-item totals are handed in alongside them
        // rather than left to be summed from the moves.
        inventory.Load(
            c.Query("""
                select move_date, item_id, location_id, quantity_in, quantity_out, value, source_type, source_id, description,
                       recorded_by, recorded_at
                  from stock_moves order by seq
                """, r => new StockMove(r.Date("move_date"), r.Str("item_id"), r.Str("location_id"), r.Dec("quantity_in"),
                    r.Dec("quantity_out"), r.Dec("value"), r.NullableString("source_type"), r.NullableString("source_id"),
                    r.NullableString("description"), r.Stamp("recorded_by", "recorded_at")!)),
            c.Query("select item_id, quantity, value from item_totals",
                r => (r.Str("item_id"), r.Dec("quantity"), r.Dec("value"))));

        // Documents stamp through the same audit context as inventory and write to the log already
        // loaded above.
        var documents = new DocumentService(audit, log);
        // Types must be defined before the documents load, because each document row looks up its
        // type through documents.Type.
        foreach (var t in c.Query("select code, name, number_prefix, accounting_event_type, requires_approval from document_types",
                     r => new DocumentType(r.Str("code"), r.Str("name"), r.Str("number_prefix"),
                         r.NullableString("accounting_event_type"), r.Bool("requires_approval"))))
            documents.DefineType(t);
        // A document with no stored lines or references gets an empty sequence from the lookup.
        var documentLines = c.Query("""
            select document_id, item_id, quantity, unit_price, discount, tax_rate, tax_category
              from document_lines order by document_id, line_no
            """, r => (Document: r.Str("document_id"), Line: new DocumentLine(r.Str("item_id"), r.Dec("quantity"), r.Dec("unit_price"),
                r.Dec("discount"), r.Dec("tax_rate"), TaxCategories.Parse(r.NullableString("tax_category")))))
            .ToLookup(x => x.Document, x => x.Line);
        var references = c.Query("select document_id, referenced_id from document_references order by document_id, referenced_id",
            r => (Document: r.Str("document_id"), Referenced: r.Str("referenced_id"))).ToLookup(x => x.Document, x => x.Referenced);
        // Numbering counters are read for every company and branch, but patterns only for this
        // company.
        documents.Load(
            c.Query("""
                select id, type_code, number, doc_date, company_id, branch_id, partner_id, currency, status, journal_entry_number,
                       created_by, created_at, approved_by, approved_at, posted_by, posted_at, cancelled_by, cancelled_at,
                       valid_until, edition_id, notes, location_id, tax_adjustment
                  from documents order by id
                """, r =>
                {
                    var id = r.Str("id");
                    return Document.Rehydrate(id, documents.Type(r.Str("type_code")), r.Date("doc_date"), r.Str("company_id"),
                        r.Str("branch_id"), CurrencyOf(r.Str("currency")), r.NullableString("partner_id"),
                        r.Stamp("created_by", "created_at")!, Enum.Parse<DocumentStatus>(r.Str("status")), r.NullableString("number"),
                        r.NullableLong("journal_entry_number"), r.Stamp("approved_by", "approved_at"), r.Stamp("posted_by", "posted_at"),
                        r.Stamp("cancelled_by", "cancelled_at"), documentLines[id], references[id], r.NullableDate("valid_until"),
                        r.NullableString("edition_id"), r.NullableString("notes"), r.NullableString("location_id"),
                        r.Dec("tax_adjustment"));
                }),
            c.Query("select company_id, branch_id, type_code, year, last_number from numbering_counters",
                r => (new NumberingKey(r.Str("company_id"), r.Str("branch_id"), r.Str("type_code"), r.Int("year")), r.Int("last_number"))),
            c.Query("select type_code, template from numbering_patterns where company_id = @id",
                r => (r.Str("type_code"), new NumberPattern(r.Str("template"))), ("id", companyId)));

        var catalog = new PublishingCatalog();
        catalog.Load(
            c.Query("select id, title, author_code, language, notes, is_active, title_en from books",
                r => new Book(r.Str("id"), r.Str("title"), r.NullableString("author_code"), r.NullableString("language"),
                    r.NullableString("notes"), r.Bool("is_active"), r.NullableString("title_en"))),
            c.Query("select id, book_id, name, isbn, print_run, stock_item_id, name_en from editions",
                r => new Edition(r.Str("id"), r.Str("book_id"), r.Str("name"), r.NullableString("isbn"), r.Int("print_run"),
                    r.Str("stock_item_id"), r.NullableString("name_en"))),
            c.Query("""
                select id, author_code, book_id, kind, royalty_rate, lump_sum, signed_on, notes, is_active from author_contracts
                """, r => new AuthorContract(r.Str("id"), r.Str("author_code"), r.NullableString("book_id"), r.Dec("royalty_rate"),
                    r.Dec("lump_sum"), r.NullableDate("signed_on"), r.NullableString("notes"), r.Bool("is_active"),
                    Enum.Parse<AuthorContractKind>(r.Str("kind")))));

        var company = new CompanyRegistry();
        // The profile is filtered to this company. With no profile row the registry is left
        // without one.
        foreach (var p in c.Query("""
                     select company_id, name, legal_name, tax_number, commercial_register, address, phone, email, website,
                            print_footer, show_signatures, english_name, bilingual_names, print_style, logo
                       from company_profile where company_id = @id
                     """, r => new CompanyProfile(r.Str("company_id"), r.Str("name"), r.NullableString("legal_name"),
                         r.NullableString("tax_number"), r.NullableString("commercial_register"), r.NullableString("address"),
                         r.NullableString("phone"), r.NullableString("email"), r.NullableString("website"),
                         r.NullableString("print_footer"), r.Bool("show_signatures"), r.NullableString("english_name"),
                         r.Bool("bilingual_names"), PrintStyleJson.Read(r.NullableString("print_style")), r.NullableString("logo")),
                     ("id", companyId)))
            company.Load(p);

        var budget = new BudgetRegistry();
        budget.Load(c.Query("select account_code, year, month, amount from budget_lines",
            r => new BudgetLine(r.Str("account_code"), r.Int("year"), r.Int("month"), r.Dec("amount"))));

        // Receipt lines are keyed by the receipt number string, in line_no order.
        var receiptLines = c.Query("""
            select receipt_number, item_id, quantity, unit_price, discount from pos_receipt_lines order by receipt_number, line_no
            """, r => (Receipt: r.Str("receipt_number"), Line: new PosReceiptLine(r.Str("item_id"), r.Dec("quantity"),
                r.Dec("unit_price"), r.Dec("discount")))).ToLookup(x => x.Receipt, x => x.Line);
        var pos = new PointOfSaleRegistry();
        pos.Load(
            c.Query("select id, name, warehouse_id, treasury_account, card_account, is_active from pos_devices",
                r => new PosDevice(r.Str("id"), r.Str("name"), r.Str("warehouse_id"), r.Str("treasury_account"),
                    r.NullableString("card_account"), r.Bool("is_active"))),
            // No row means the settings were never made; the registry then holds none.
            c.Query("select receipt_width, prices_include_tax, tax_category, discount_limit from pos_settings where id = 1",
                r => new PosSettings(r.Int("receipt_width"), r.Bool("prices_include_tax"), TaxCategories.Parse(r.NullableString("tax_category")),
                    r.NullableDec("discount_limit"))).SingleOrDefault(),
            c.Query("""
                select id, device_id, opened_at, opened_by, opening_cash, synced_at, closed_at, counted_cash, invoice_id from pos_shifts
                """, r => new PosShift(r.Str("id"), r.Str("device_id"), r.Utc("opened_at"), r.Str("opened_by"), r.Dec("opening_cash"),
                    r.Utc("synced_at"), r.NullableUtc("closed_at"), r.NullableDec("counted_cash"), r.NullableString("invoice_id"))),
            c.Query("""
                select number, shift_id, device_id, at_utc, kind, return_of, cash, card, cashier, customer_name, customer_phone,
                       document_id
                  from pos_receipts
                """, r => new PosReceipt(r.Str("number"), r.Str("shift_id"), r.Str("device_id"), r.Utc("at_utc"),
                    Enum.Parse<PosReceiptKind>(r.Str("kind")), r.NullableString("return_of"), receiptLines[r.Str("number")].ToList(),
                    r.Dec("cash"), r.Dec("card"), r.Str("cashier"), r.NullableString("customer_name"),
                    r.NullableString("customer_phone"), r.NullableString("document_id"))));

        var covers = new CoverRegistry();
        covers.Load(c.Query("select item_id, url, sha256, bytes, uploaded_by, uploaded_at from item_covers",
            r => new ItemCover(r.Str("item_id"), r.Str("url"), r.Str("sha256"), r.Int("bytes"), r.Str("uploaded_by"),
                r.Utc("uploaded_at"))));

        // A missing company name or branch becomes an empty string, but the country code stays
        // null.
        return new LoadedKernel(companyId, baseCurrency, currencies, policy, chart, mapping, calendar, ledger, documents,
            inventory, log, parties, catalog, company, budget, s.Name ?? "", s.Branch ?? "")
        {
            CountryCode = s.Country,
            Pos = pos,
            Covers = covers,
            EntryRequests = requests,
        };
    }
}
