/*
 * Writes the publishing ERP's state into PostgreSQL through ADO.NET connections from an injected
 * factory. Most rows go in as `insert … on conflict … do update` upserts, so writing the same key
 * again overwrites the row instead of adding a second one. There are three write paths.
 * CreateCompany builds a kernel from a blueprint and writes it once under a table lock.
 * SaveConfiguration rewrites the configuration. Commit applies a ChangeSet in a fixed order,
 * reporting each finished stage through AfterStep. Each path opens its own connection and
 * transaction and commits only after its last write, so any exception leaves the transaction
 * uncommitted and it is rolled back when disposed.
 */
using System.Data.Common;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Persistence;

/// <summary>
/// Every public method opens and disposes its own connection, so no connection or transaction is
/// held between calls; the private writers only use the connection and transaction handed to them.
/// </summary>
public sealed class PostgresStore : IDurableStore
{
    /// <summary>
    /// Open calls Open on whatever this returns, and every caller disposes the result, so the
    /// factory should hand out a new, unopened connection on each call.
    /// </summary>
    private readonly Func<DbConnection> _connect;
    public PostgresStore(Func<DbConnection> connect) { _connect = connect; }

    /// Called after each persistence step with the step's name; a throw there abandons the
    /// whole transaction, so a half-written action writes nothing at all.
    public Action<string>? AfterStep { get; set; }

    /// <summary>
    /// Returns an already opened connection that the caller owns and must dispose; every caller in
    /// this class does so with `using`.
    /// </summary>
    public DbConnection Open()
    {
        var c = _connect();
        c.Open();
        return c;
    }

    /// <summary>
    /// Runs SchemaMigrator on a connection of its own, with no transaction opened here, and returns
    /// its result unchanged; the connection is disposed when the method returns.
    /// </summary>
    public IReadOnlyList<int> Migrate()
    {
        using var c = Open();
        return SchemaMigrator.Migrate(c);
    }

    /// <summary>
    /// The whole configuration is written in one transaction. The change-tracking flags are cleared
    /// only after Commit succeeds, so a failed write leaves the calendar, chart and inventory still
    /// marked as changed.
    /// </summary>
    public void SaveConfiguration(LoadedKernel cfg)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        WriteConfiguration(c, tx, cfg);
        tx.Commit();
        ((IChangeTracking)cfg.Calendar).AcceptChanges();
        ((IChangeTracking)cfg.Chart).AcceptChanges();
        // Like the two AcceptChanges calls above, this runs only once the commit has gone through.
        cfg.Inventory.AcceptItems();
    }

    /// One account, one row — upserted by its code.
    private static void WriteAccount(DbConnection c, DbTransaction? tx, Account a)
    {
        // Upsert keyed on the account code; the type is stored as its enum name. Callers write
        // parents before children: WriteConfiguration sorts by depth and Commit peels off roots
        // first.
        Db.Execute(c, tx, """
            insert into accounts (code, name, type, is_postable, parent_code, name_en) values (@code, @name, @type, @post, @parent, @en)
            on conflict (code) do update set name = excluded.name, type = excluded.type,
                is_postable = excluded.is_postable, parent_code = excluded.parent_code, name_en = excluded.name_en
            """, ("code", a.Code), ("name", a.Name), ("type", a.Type.ToString()), ("post", a.IsPostable), ("parent", a.ParentCode),
                ("en", a.EnglishName));
    }

    /// The block that prints — one row a company's whole life.
    private static void WriteCompanyProfile(DbConnection c, DbTransaction? tx, CompanyProfile p) =>
        Db.Execute(c, tx, """
            insert into company_profile (company_id, name, legal_name, tax_number, commercial_register,
                                         address, phone, email, website, print_footer, show_signatures, english_name, bilingual_names,
                                         print_style, logo)
            values (@id, @name, @legal, @tax, @reg, @address, @phone, @email, @site, @footer, @signs, @en, @bi, @style, @logo)
            on conflict (company_id) do update set name = excluded.name, legal_name = excluded.legal_name,
                tax_number = excluded.tax_number, commercial_register = excluded.commercial_register,
                address = excluded.address, phone = excluded.phone, email = excluded.email, website = excluded.website,
                print_footer = excluded.print_footer, show_signatures = excluded.show_signatures,
                english_name = excluded.english_name, bilingual_names = excluded.bilingual_names,
                print_style = excluded.print_style, logo = excluded.logo
            """, ("id", p.CompanyId), ("name", p.Name), ("legal", p.LegalName), ("tax", p.TaxNumber),
                ("reg", p.CommercialRegister), ("address", p.Address), ("phone", p.Phone), ("email", p.Email),
                ("site", p.Website), ("footer", p.PrintFooter), ("signs", p.ShowSignatures), ("en", p.EnglishName),
                ("bi", p.BilingualNames), ("style", PrintStyleJson.Write(p.Print)), ("logo", p.Logo));

    /// <summary>
    /// Upsert keyed on the location id, with the kind stored as its enum name.
    /// </summary>
    private static void WriteLocation(DbConnection c, DbTransaction? tx, StockLocation l)
        => Db.Execute(c, tx, """
            insert into stock_locations (id, name, kind, partner_id, name_en) values (@id, @name, @kind, @p, @en)
            on conflict (id) do update set name = excluded.name, kind = excluded.kind, partner_id = excluded.partner_id,
                name_en = excluded.name_en
            """, ("id", l.Id), ("name", l.Name), ("kind", l.Kind.ToString()), ("p", l.PartnerId), ("en", l.EnglishName));

    /// <summary>
    /// Upsert keyed on the item id. Every listed column takes the item's current value, including
    /// is_active, so deactivating an item is just another write.
    /// </summary>
    private static void WriteItem(DbConnection c, DbTransaction? tx, StockItem i)
        => Db.Execute(c, tx, """
            insert into stock_items (id, name, kind, edition_id, unit, sale_price, isbn, is_active, name_en, carton_quantity)
            values (@id, @name, @kind, @ed, @unit, @price, @isbn, @active, @en, @carton)
            on conflict (id) do update set name = excluded.name, kind = excluded.kind, edition_id = excluded.edition_id,
                unit = excluded.unit, sale_price = excluded.sale_price, isbn = excluded.isbn, is_active = excluded.is_active,
                name_en = excluded.name_en, carton_quantity = excluded.carton_quantity
            """, ("id", i.Id), ("name", i.Name), ("kind", i.Kind.ToString()), ("ed", i.EditionId), ("unit", i.Unit),
                ("price", i.SalePrice), ("isbn", i.Isbn), ("active", i.IsActive), ("en", i.EnglishName),
                ("carton", i.CartonQuantity));

    /// One (location, item)'s bin. An empty bin clears the row instead of storing an empty
    /// string; otherwise the composite key on conflict keeps the last write.
    private static void WriteBin(DbConnection c, DbTransaction? tx, ItemBin b)
    {
        // For example, a bin of "" for one location and item deletes that pair's row. A bin of
        // "A-3" inserts the row, or replaces the bin already stored for the same pair.
        if (b.Bin.Length == 0)
            Db.Execute(c, tx, "delete from item_bins where location_id = @l and item_id = @i",
                ("l", b.LocationId), ("i", b.ItemId));
        else
            Db.Execute(c, tx, """
                insert into item_bins (location_id, item_id, bin) values (@l, @i, @b)
                on conflict (location_id, item_id) do update set bin = excluded.bin
                """, ("l", b.LocationId), ("i", b.ItemId), ("b", b.Bin));
    }

    /// <summary>
    /// First-run setup. The document catalogue, inventory and kernel are built in memory from the
    /// blueprint, then the configuration, a default company profile and the admin user are written
    /// in one transaction that refuses to run over an existing company.
    /// </summary>
    public void CreateCompany(CompanyBlueprint bp, AuditContext audit)
    {
        // A fresh audit sink for the document service built here; it is not written to the
        // database by this method.
        var sink = new AuditLog();
        var documents = new DocumentService(audit, sink);
        // Each blueprint document type is defined on the service, so WriteConfiguration later
        // finds them in cfg.Documents.Types.
        foreach (var t in bp.DocumentTypes) documents.DefineType(t);

        var inventory = new InventoryEngine(bp.Currency, audit);
        // Locations are registered with the inventory so WriteConfiguration writes them from
        // cfg.Inventory.Locations.
        foreach (var l in bp.Locations) inventory.Register(l);

        // Packs the blueprint into the same LoadedKernel shape SaveConfiguration takes, so both
        // paths share WriteConfiguration.
        var cfg = new LoadedKernel(bp.CompanyId, bp.Currency, bp.Policy, bp.Chart, bp.Mapping,
            bp.Calendar, documents, inventory, companyName: bp.CompanyName, branchId: bp.BranchId,
            countryCode: bp.CountryCode);

        // The table lock taken below lives as long as this transaction, so it is released by the
        // commit or by the rollback on dispose.
        using var c = Open();
        using var tx = c.BeginTransaction();

        // Serialise first-run creation across instances: under read-committed isolation
        // each instance's `count(*)` sees only its own snapshot, so two instances could both
        // find zero rows and both proceed. The exclusive table lock is held to the transaction
        // end; the second instance then sees the first one's committed rows and fails loudly.
        Db.Execute(c, tx, "lock table company_settings in exclusive mode");
        // Convert.ToInt64 turns the scalar object from count(*) into a number. Any existing row
        // throws here, before anything is written, and the uncommitted transaction rolls back and
        // releases the lock.
        if (Convert.ToInt64(Db.Scalar(c, tx, "select count(*) from company_settings")) > 0)
            throw new DomainException("في قاعدة البيانات شركة قائمة؛ التشغيل الأول لا يُعاد فوقها.");

        // Currencies, settings, accounts, mappings, document types, items, locations and periods,
        // in that order.
        WriteConfiguration(c, tx, cfg);
        // The default block, so the print block exists from the start.
        WriteCompanyProfile(c, tx, new CompanyProfile(bp.CompanyId, bp.CompanyName,
            null, null, null, null, null, null, null, null, true));
        // The admin user goes in the same transaction, so a company is never left without its
        // first user.
        PostgresUserDirectory.Insert(c, tx, bp.Admin);

        // Only the calendar's changes are accepted after this commit.
        tx.Commit();
        ((IChangeTracking)cfg.Calendar).AcceptChanges();
    }

    /// <summary>
    /// Writes the configuration in an order where referenced rows come first: currencies before the
    /// settings that name the base currency, and accounts before the mappings that name them.
    /// </summary>
    private static void WriteConfiguration(DbConnection c, DbTransaction? tx, LoadedKernel cfg)
    {
        // The base currency comes first, followed by any others; a null OtherCurrencies counts as
        // empty. For example, a base currency plus two others gives three upserts, each
        // overwriting only decimals.
        foreach (var cur in new[] { cfg.BaseCurrency }.Concat(cfg.OtherCurrencies ?? []))
            Db.Execute(c, tx, """
                insert into currencies (code, decimals) values (@c, @d)
                on conflict (code) do update set decimals = excluded.decimals
                """, ("c", cur.Code), ("d", (short)cur.Decimals));
        // Base currency, policy and VAT rate always overwrite the stored values. Name, branch and
        // country go through coalesce, so a null in the kernel keeps what is already stored; for
        // example, a SaveConfiguration with a null CountryCode leaves the stored code in place.
        Db.Execute(c, tx, """
            insert into company_settings (company_id, base_currency, prepublication_policy, default_vat_rate,
                                          company_name, branch_id, country_code)
            values (@id, @cur, @pol, @vat, @name, @branch, @country)
            on conflict (company_id) do update set base_currency = excluded.base_currency,
                prepublication_policy = excluded.prepublication_policy, default_vat_rate = excluded.default_vat_rate,
                company_name = coalesce(excluded.company_name, company_settings.company_name),
                branch_id = coalesce(excluded.branch_id, company_settings.branch_id),
                country_code = coalesce(excluded.country_code, company_settings.country_code)
            """, ("id", cfg.CompanyId), ("cur", cfg.BaseCurrency.Code), ("pol", cfg.Policy.PrePublicationCost.ToString()), ("vat", cfg.Policy.DefaultVatRate),
                ("name", cfg.CompanyName), ("branch", cfg.BranchId), ("country", cfg.CountryCode));
        // Depth order so a child's parent already exists when its own row is written.
        int Depth(Account a) => a.ParentCode is null ? 0 : 1 + Depth(cfg.Chart.Get(a.ParentCode));
        // Depth counts parent links up to a root. For example, root 1 has depth 0, its child 11
        // depth 1 and grandchild 111 depth 2, so they are written 1, 11, 111; accounts at the same
        // depth are ordered by ordinal code.
        foreach (var a in cfg.Chart.All.OrderBy(Depth).ThenBy(a => a.Code, StringComparer.Ordinal))
            WriteAccount(c, tx, a);
        // Mappings from role to account code are written after all accounts, so each mapped code
        // already has its row.
        foreach (var (role, account) in cfg.Mapping.All)
            Db.Execute(c, tx, """
                insert into account_mappings (role, account_code) values (@r, @a)
                on conflict (role) do update set account_code = excluded.account_code
                """, ("r", role), ("a", account));

        // The per-instance catalogue.
        foreach (var t in cfg.Documents.Types)
            Db.Execute(c, tx, """
                insert into document_types (code, name, number_prefix, accounting_event_type, requires_approval)
                values (@code, @name, @prefix, @evt, @appr)
                on conflict (code) do update set name = excluded.name, number_prefix = excluded.number_prefix,
                    accounting_event_type = excluded.accounting_event_type, requires_approval = excluded.requires_approval
                """, ("code", t.Code), ("name", t.Name), ("prefix", t.NumberPrefix), ("evt", t.AccountingEventType),
                 ("appr", t.RequiresApproval));
        // Items go in before locations; the only link between them in this method's writes is the
        // bins, which are not written here.
        foreach (var i in cfg.Inventory.Items) WriteItem(c, tx, i);
        foreach (var l in cfg.Inventory.Locations) WriteLocation(c, tx, l);

        // Fiscal periods are durable state too, closed or open.
        foreach (var p in cfg.Calendar.Periods)
            WritePeriod(c, tx, p);
    }

    /// <summary>
    /// Keyed on (year, month); an existing period only takes the new is_closed flag, so closing or
    /// reopening a period is an overwrite.
    /// </summary>
    private static void WritePeriod(DbConnection c, DbTransaction? tx, FiscalPeriod p) =>
        Db.Execute(c, tx, """
            insert into fiscal_periods (year, month, is_closed) values (@y, @m, @closed)
            on conflict (year, month) do update set is_closed = excluded.is_closed
            """, ("y", p.Year), ("m", p.Month), ("closed", p.IsClosed));

    /// The startup resolver's read: the country code from the company_settings row; null means
    /// no row yet or no code.
    public string? CountryCode()
    {
        // No transaction is used for this single read.
        using var c = Open();
        // `as string` yields null both when there is no row and when the column holds a database
        // null.
        return Db.Scalar(c, null, "select country_code from company_settings limit 1") as string;
    }

    /// What `verify` reports after the chain walk: how many journal entries, documents and users
    /// the records hold.
    public (long Entries, long Documents, long Users) Totals()
    {
        // Three separate count queries on one connection, without a transaction, so the three
        // totals need not come from one snapshot.
        using var c = Open();
        // The table name is concatenated into the SQL; the only callers are the three fixed names
        // below.
        long N(string table) => Convert.ToInt64(Db.Scalar(c, null, "select count(*) from " + table));
        return (N("journal_entries"), N("documents"), N("users"));
    }

    /// <summary>
    /// Applies one ChangeSet atomically. Any exception, including one thrown by the AfterStep hook,
    /// leaves the transaction uncommitted so nothing of the set is stored. The stages run in this
    /// order: open periods, master cards, journal entries and their revisions and requests, period
    /// closures, documents, POS data, covers, numbering counters and patterns, stock moves and
    /// totals, audit events, and finally account removals.
    /// </summary>
    public void Commit(ChangeSet changes)
    {
        using var c = Open();
        using var tx = c.BeginTransaction();
        // Open (or reopened) fiscal periods go first; closures wait until after the entries.
        foreach (var p in changes.Periods.Where(p => !p.IsClosed))
            WritePeriod(c, tx, p);
        // The first AfterStep call fires once the open and reopened periods are written; the
        // closed ones from the same set are written later.
        Step("periods");
        // Works on a copy, so removing written accounts does not change the change set itself.
        var pending = changes.Accounts.ToList();
        while (pending.Count > 0)
        {
            // A root of the rest is an account whose parent is not pending, either because it has
            // none or because the parent is outside this set; the code match is case-insensitive.
            // For example, with {A, A1, A11} pending, the passes write A, then A1, then A11.
            var rootsOfTheRest = pending.Where(a => a.ParentCode is null || !pending.Any(p =>
                string.Equals(p.Code, a.ParentCode, StringComparison.OrdinalIgnoreCase))).ToList();
            // When every pending account's parent is also pending, as with A1 under A2 and A2
            // under A1, no pass can progress; throwing here rolls back the whole commit.
            if (rootsOfTheRest.Count == 0) throw new InvalidOperationException("حلقة في آباء الحسابات المحفوظة.");
            foreach (var a in rootsOfTheRest)
            {
                WriteAccount(c, tx, a);
                // Removing the written account frees its children to count as roots on the next
                // pass.
                pending.Remove(a);
            }
        }

        // Parties are upserted by code, with the roles value stored as its integer.
        foreach (var p in changes.Parties)
            Db.Execute(c, tx, """
                insert into parties (code, name, roles, tax_number, phone, email, address, is_active, name_en)
                values (@code, @name, @roles, @tax, @phone, @email, @address, @active, @en)
                on conflict (code) do update set name = excluded.name, roles = excluded.roles, tax_number = excluded.tax_number,
                    phone = excluded.phone, email = excluded.email, address = excluded.address, is_active = excluded.is_active,
                    name_en = excluded.name_en
                """, ("code", p.Code), ("name", p.Name), ("roles", (int)p.Roles), ("tax", p.TaxNumber), ("phone", p.Phone),
                 ("email", p.Email), ("address", p.Address), ("active", p.IsActive), ("en", p.EnglishName));

        // Items, locations and bins use the same writers as configuration, so an empty bin here
        // also deletes its row.
        foreach (var i in changes.Items) WriteItem(c, tx, i);
        foreach (var l in changes.Locations) WriteLocation(c, tx, l);
        foreach (var b in changes.Bins) WriteBin(c, tx, b);

        // Books are upserted by id, with every listed column replaced by the current value.
        foreach (var b in changes.Books)
            Db.Execute(c, tx, """
                insert into books (id, title, author_code, language, notes, is_active, title_en)
                values (@id, @title, @author, @lang, @notes, @active, @en)
                on conflict (id) do update set title = excluded.title, author_code = excluded.author_code,
                    language = excluded.language, notes = excluded.notes, is_active = excluded.is_active, title_en = excluded.title_en
                """, ("id", b.Id), ("title", b.Title), ("author", b.AuthorPartyCode), ("lang", b.OriginalLanguage), ("notes", b.Notes), ("active", b.IsActive),
                 ("en", b.EnglishName));
        // Editions are upserted by id, including the book they belong to and the stock item they
        // point at.
        foreach (var e in changes.Editions)
            Db.Execute(c, tx, """
                insert into editions (id, book_id, name, isbn, print_run, stock_item_id, name_en)
                values (@id, @book, @name, @isbn, @run, @item, @en)
                on conflict (id) do update set book_id = excluded.book_id, name = excluded.name, isbn = excluded.isbn,
                    print_run = excluded.print_run, stock_item_id = excluded.stock_item_id, name_en = excluded.name_en
                """, ("id", e.Id), ("book", e.BookId), ("name", e.Name), ("isbn", e.Isbn), ("run", e.PrintRun), ("item", e.StockItemId),
                 ("en", e.EnglishName));
        // Author contracts are upserted by id, with the kind stored as its enum name.
        foreach (var k in changes.Contracts)
            Db.Execute(c, tx, """
                insert into author_contracts (id, author_code, book_id, kind, royalty_rate, lump_sum, signed_on, notes, is_active)
                values (@id, @author, @book, @kind, @rate, @lump, @signed, @notes, @active)
                on conflict (id) do update set author_code = excluded.author_code, book_id = excluded.book_id, kind = excluded.kind,
                    royalty_rate = excluded.royalty_rate, lump_sum = excluded.lump_sum, signed_on = excluded.signed_on,
                    notes = excluded.notes, is_active = excluded.is_active
                """, ("id", k.Id), ("author", k.AuthorPartyCode), ("book", k.BookId), ("kind", k.Kind.ToString()),
                 ("rate", k.RoyaltyRate), ("lump", k.LumpSum), ("signed", k.SignedOn), ("notes", k.Notes), ("active", k.IsActive));

        // Each profile in the set replaces the whole print block for its company id.
        foreach (var p in changes.Company) WriteCompanyProfile(c, tx, p);

        // A zero amount removes the budget line for that account and month; any other amount
        // upserts it. For example, 0m for account 4100 in month 3 deletes that row, and 500m
        // inserts or overwrites it.
        foreach (var b in changes.Budget)
            if (b.Amount == 0m)
                Db.Execute(c, tx, "delete from budget_lines where account_code = @a and year = @y and month = @m",
                    ("a", b.AccountCode), ("y", b.Year), ("m", b.Month));
            else
                Db.Execute(c, tx, """
                    insert into budget_lines (account_code, year, month, amount) values (@a, @y, @m, @v)
                    on conflict (account_code, year, month) do update set amount = excluded.amount
                    """, ("a", b.AccountCode), ("y", b.Year), ("m", b.Month), ("v", b.Amount));

        // The default VAT rate lives on the single company_settings row.
        if (changes.VatRate is { } vat)
            Db.Execute(c, tx, "update company_settings set default_vat_rate = @vat", ("vat", vat));

        // Signals that the master cards (accounts through VAT rate) have been written.
        Step("cards");

        // Every entry a committed action appended, in append order, then the revision records,
        // the revised headers and the approval requests.
        foreach (var e in changes.Entries)
            WriteEntry(c, tx, e);
        // Each revision record stores the entry as it stood before the change, alongside its kind
        // and reason.
        foreach (var r in changes.Revisions)
            WriteRevision(c, tx, r);
        // Lines are replaced only when an Edit revision for that entry number is in this set.
        // Otherwise only the header fields are updated.
        foreach (var e in changes.RevisedEntries)
            ReviseEntry(c, tx, e, changes.Revisions.Any(r =>
                r.EntryNumber == e.Number && r.Kind == EntryRevisionKind.Edit));
        // Approval requests come after the entries they may refer to.
        foreach (var r in changes.EntryRequests)
            WriteEntryRequest(c, tx, r);
        // Signals that entries, revisions, revised headers and requests have been written.
        Step("entries");

        // Closures go in after the entries — the posts that preceded them were legal in an
        // open period.
        foreach (var p in changes.Periods.Where(p => p.IsClosed))
            WritePeriod(c, tx, p);

        // Documents are written after the entries, so a document's journal_entry_number names an
        // entry row already written in this transaction.
        foreach (var d in changes.Documents)
            WriteDocument(c, tx, d);
        // Signals that the documents have been written.
        Step("documents");

        // POS devices, settings, shifts and receipts — all in the same commit as the rest.
        foreach (var d in changes.PosDevices)
            Db.Execute(c, tx, """
                insert into pos_devices (id, name, warehouse_id, treasury_account, card_account, is_active)
                values (@id, @name, @wh, @tr, @card, @active)
                on conflict (id) do update set name = excluded.name, warehouse_id = excluded.warehouse_id,
                    treasury_account = excluded.treasury_account, card_account = excluded.card_account, is_active = excluded.is_active
                """, ("id", d.Id), ("name", d.Name), ("wh", d.WarehouseId), ("tr", d.TreasuryAccount), ("card", d.CardAccount), ("active", d.IsActive));
        // pos_settings is a single row fixed at id 1, so each write replaces it whole.
        if (changes.PosSettings is { } s)
            Db.Execute(c, tx, """
                insert into pos_settings (id, receipt_width, prices_include_tax, tax_category, discount_limit)
                values (1, @w, @inc, @tax, @limit)
                on conflict (id) do update set receipt_width = excluded.receipt_width, prices_include_tax = excluded.prices_include_tax,
                    tax_category = excluded.tax_category, discount_limit = excluded.discount_limit
                """, ("w", s.ReceiptWidth), ("inc", s.PricesIncludeTax), ("tax", TaxCategories.Code(s.Tax)), ("limit", s.CashierDiscountLimit));
        // A shift's opening fields are set only on first insert; later writes of the same id
        // change only the sync time, close time, counted cash and invoice.
        foreach (var sh in changes.PosShifts)
            Db.Execute(c, tx, """
                insert into pos_shifts (id, device_id, opened_at, opened_by, opening_cash, synced_at, closed_at, counted_cash, invoice_id)
                values (@id, @dev, @opened, @by, @opening, @synced, @closed, @counted, @inv)
                on conflict (id) do update set synced_at = excluded.synced_at, closed_at = excluded.closed_at,
                    counted_cash = excluded.counted_cash, invoice_id = excluded.invoice_id
                """, ("id", sh.Id), ("dev", sh.DeviceId), ("opened", sh.OpenedAtUtc), ("by", sh.OpenedBy), ("opening", sh.OpeningCash),
                 ("synced", sh.SyncedAtUtc), ("closed", sh.ClosedAtUtc), ("counted", sh.CountedCash), ("inv", sh.InvoiceId));
        // Receipts and their lines are plain inserts with no conflict clause, so this method
        // writes a receipt once and never updates it.
        foreach (var r in changes.PosReceipts)
        {
            Db.Execute(c, tx, """
                insert into pos_receipts (number, shift_id, device_id, at_utc, kind, return_of, cash, card, cashier,
                                          customer_name, customer_phone, document_id)
                values (@no, @shift, @dev, @at, @kind, @of, @cash, @card, @cashier, @cname, @cphone, @doc)
                """, ("no", r.Number), ("shift", r.ShiftId), ("dev", r.DeviceId), ("at", r.AtUtc), ("kind", r.Kind.ToString()), ("of", r.ReturnOf), ("cash", r.Cash), ("card", r.Card), ("cashier", r.Cashier),
                 ("cname", r.CustomerName), ("cphone", r.CustomerPhone), ("doc", r.DocumentId));
            // Receipt lines are numbered from 1 in list order under the receipt's number.
            for (var i = 0; i < r.Lines.Count; i++)
                Db.Execute(c, tx, """
                    insert into pos_receipt_lines (receipt_number, line_no, item_id, quantity, unit_price, discount)
                    values (@no, @line, @item, @q, @p, @d)
                    """, ("no", r.Number), ("line", i + 1), ("item", r.Lines[i].ItemId), ("q", r.Lines[i].Quantity), ("p", r.Lines[i].UnitPrice),
                     ("d", r.Lines[i].Discount));
        }
        // Signals that the POS devices, settings, shifts and receipts have been written.
        Step("pos");
        // One cover per item: a new upload replaces the stored URL, hash, size and uploader.
        foreach (var cv in changes.Covers)
            Db.Execute(c, tx, """
                insert into item_covers (item_id, url, sha256, bytes, uploaded_by, uploaded_at)
                values (@item, @url, @sha, @bytes, @by, @at)
                on conflict (item_id) do update set url = excluded.url, sha256 = excluded.sha256, bytes = excluded.bytes,
                    uploaded_by = excluded.uploaded_by, uploaded_at = excluded.uploaded_at
                """, ("item", cv.ItemId), ("url", cv.Url), ("sha", cv.Sha256), ("bytes", cv.Bytes), ("by", cv.UploadedBy), ("at", cv.UploadedAtUtc));
        // Signals that the covers have been written.
        Step("covers");
        // Each counter key (company, branch, document type, year) stores its last issued number;
        // the value in the set replaces the stored one rather than being added to it.
        foreach (var (key, last) in changes.Counters)
            Db.Execute(c, tx, """
                insert into numbering_counters (company_id, branch_id, type_code, year, last_number)
                values (@co, @br, @ty, @yr, @last)
                on conflict (company_id, branch_id, type_code, year) do update set last_number = excluded.last_number
                """, ("co", key.CompanyId), ("br", key.BranchId), ("ty", key.TypeCode), ("yr", key.Year), ("last", last));
        // Signals that the numbering counters have been written.
        Step("counters");
        // The company id is read from company_settings by the insert's select, so one pattern row
        // is written per settings row, and none if that table is empty.
        foreach (var (ty, p) in changes.Patterns)
            Db.Execute(c, tx, """
                insert into numbering_patterns (company_id, type_code, template)
                select company_id, @ty, @tpl from company_settings
                on conflict (company_id, type_code) do update set template = excluded.template
                """, ("ty", ty), ("tpl", p.Template));
        // Signals that the numbering patterns have been written.
        Step("patterns");
        // Stock moves are plain inserts keyed by the sequence number carried in the set, along
        // with who recorded them and when.
        foreach (var (seq, m) in changes.Moves)
            Db.Execute(c, tx, """
                insert into stock_moves (seq, move_date, item_id, location_id, quantity_in, quantity_out, value,
                                         source_type, source_id, description, recorded_by, recorded_at)
                values (@seq, @date, @item, @loc, @qin, @qout, @val, @st, @sid, @desc, @by, @at)
                """, ("seq", seq), ("date", m.Date), ("item", m.ItemId), ("loc", m.LocationId), ("qin", m.QuantityIn), ("qout", m.QuantityOut),
                 ("val", m.Value), ("st", m.SourceType), ("sid", m.SourceId), ("desc", m.Description), ("by", m.Recorded.UserId), ("at", m.Recorded.AtUtc));
        // Signals that the stock moves have been written.
        Step("moves");
        // Totals are absolute: the stored quantity and value for an item are replaced, not
        // incremented.
        foreach (var (item, quantity, value) in changes.ItemTotals)
            Db.Execute(c, tx, """
                insert into item_totals (item_id, quantity, value) values (@item, @q, @v)
                on conflict (item_id) do update set quantity = excluded.quantity, value = excluded.value
                """, ("item", item), ("q", quantity), ("v", value));
        // Signals that the item totals have been written.
        Step("item_totals");
        // Audit events are plain inserts in the order the set lists them, each with its own
        // sequence number.
        foreach (var e in changes.Events)
            Db.Execute(c, tx, """
                insert into audit_events (sequence, user_id, at_utc, action, target_type, target_id, detail)
                values (@seq, @user, @at, @action, @tt, @tid, @detail)
                """, ("seq", e.Sequence), ("user", e.Stamp.UserId), ("at", e.Stamp.AtUtc), ("action", e.Action), ("tt", e.TargetType), ("tid", e.TargetId), ("detail", e.Detail));
        // Signals that the audit events have been written.
        Step("events");

        // Last, on purpose — removed accounts go after everything that might still refer to them.
        foreach (var code in changes.RemovedAccounts)
            Db.Execute(c, tx, "delete from accounts where code = @code", ("code", code));
        // This is the last AfterStep call; a throw from it still abandons the whole transaction.
        Step("removed_accounts");
        // Only this line makes any of the writes above visible.
        tx.Commit();
    }

    /// <summary>
    /// Does nothing when no hook is set.
    /// </summary>
    private void Step(string name) => AfterStep?.Invoke(name);

    /// <summary>
    /// Inserts the header with the line count and total debit already computed from the entry, then
    /// its lines; there is no conflict clause, so this method only writes new entries.
    /// </summary>
    private static void WriteEntry(DbConnection c, DbTransaction? tx, JournalEntry e)
    {
        Db.Execute(c, tx, """
            insert into journal_entries (number, entry_date, currency, source_type, source_id, document_number,
                                         description, reversal_of, line_count, total_debit, posted_by, posted_at, status, revision)
            values (@n, @date, @cur, @st, @sid, @docno, @desc, @rev, @lines, @dr, @by, @at, @status, @revision)
            """, ("n", e.Number), ("date", e.Date), ("cur", e.Currency), ("st", e.SourceType), ("sid", e.SourceId),
             ("docno", e.DocumentNumber), ("desc", e.Description), ("rev", e.ReversalOfEntryNumber), ("lines", e.Lines.Count),
             ("dr", e.TotalDebit), ("by", e.Posted.UserId), ("at", e.Posted.AtUtc), ("status", e.Status.ToString()),
             ("revision", e.Revision));
        // Lines follow the header in the same transaction.
        WriteLines(c, tx, e);
    }

    /// One entry's lines, numbered from 1 in the entry's own order.
    private static void WriteLines(DbConnection c, DbTransaction? tx, JournalEntry e)
    {
        // Line numbers start at 1 in list order, and the side is stored as "D" for debit and "C"
        // for any other side.
        for (int i = 0; i < e.Lines.Count; i++)
        {
            var l = e.Lines[i];
            Db.Execute(c, tx, """
                insert into journal_lines (entry_number, line_no, account_code, side, amount, description, party_code)
                values (@n, @no, @acc, @side, @amt, @desc, @party)
                """, ("n", e.Number), ("no", i + 1), ("acc", l.AccountCode), ("side", l.Side == Side.Debit ? "D" : "C"),
                 ("amt", l.Amount.Amount), ("desc", l.Description), ("party", l.PartyCode));
        }
    }

    /// A revision record: the entry's previous description and lines, as they stood before
    /// the change.
    private static void WriteRevision(DbConnection c, DbTransaction? tx, JournalRevision r)
    {
        // previous_line_count records how many pre-change lines follow in journal_revision_lines
        // under the same entry and revision number.
        Db.Execute(c, tx, """
            insert into journal_revisions (entry_number, revision, kind, previous_description, previous_line_count, reason,
                                           by_user, at_utc, requested_by)
            values (@n, @rev, @kind, @desc, @lines, @reason, @by, @at, @req)
            """, ("n", r.EntryNumber), ("rev", r.Revision), ("kind", r.Kind.ToString()), ("desc", r.PreviousDescription),
             ("lines", r.PreviousLines.Count), ("reason", r.Reason), ("by", r.By.UserId), ("at", r.By.AtUtc), ("req", r.RequestedBy));
        // Previous lines are numbered from 1 in their old order and use the same D/C side coding
        // as journal_lines.
        for (int i = 0; i < r.PreviousLines.Count; i++)
        {
            var l = r.PreviousLines[i];
            Db.Execute(c, tx, """
                insert into journal_revision_lines (entry_number, revision, line_no, account_code, side, amount, description, party_code)
                values (@n, @rev, @no, @acc, @side, @amt, @desc, @party)
                """, ("n", r.EntryNumber), ("rev", r.Revision), ("no", i + 1), ("acc", l.AccountCode),
                 ("side", l.Side == Side.Debit ? "D" : "C"), ("amt", l.Amount.Amount), ("desc", l.Description), ("party", l.PartyCode));
        }
    }

    /// A revised record's header (and lines, when the set changed them).
    private static void ReviseEntry(DbConnection c, DbTransaction? tx, JournalEntry e, bool linesChanged)
    {
        if (linesChanged)
        {
            Db.Execute(c, tx, "delete from journal_lines where entry_number = @n", ("n", e.Number));
            WriteLines(c, tx, e);
        }
        // The header update runs in both cases; date, currency, source and the posting stamp are
        // never changed here.
        Db.Execute(c, tx, """
            update journal_entries set description = @desc, status = @status, revision = @rev, line_count = @lines, total_debit = @dr
             where number = @n
            """, ("n", e.Number), ("desc", e.Description), ("status", e.Status.ToString()), ("rev", e.Revision), ("lines", e.Lines.Count), ("dr", e.TotalDebit));
    }

    /// An approval request. A request already stored only takes its decision — status, the
    /// decider, the reason; a new one is inserted whole with its proposed lines.
    private static void WriteEntryRequest(DbConnection c, DbTransaction? tx, EntryRequest r)
    {
        // The update first: when it touches a row the request already exists and nothing
        // more is written.
        if (Db.Execute(c, tx, """
            update journal_requests set status = @status, decided_by = @by, decided_at = @at, reject_reason = @why where id = @id
            """, ("id", r.Id), ("status", r.Status.ToString()), ("by", r.Decided?.UserId), ("at", r.Decided?.AtUtc), ("why", r.RejectReason)) > 0)
            return;
        // A request without lines is stored with a line count of 0 and no line rows.
        var proposal = r.Lines ?? [];
        // A new request's decision fields are not part of this insert; only the status it carries
        // at creation is stored.
        Db.Execute(c, tx, """
            insert into journal_requests (id, entry_number, kind, description, line_count, reason, requested_by, requested_at, status)
            values (@id, @n, @kind, @desc, @lines, @reason, @by, @at, @status)
            """, ("id", r.Id), ("n", r.EntryNumber), ("kind", r.Kind.ToString()), ("desc", r.Description), ("lines", proposal.Count),
             ("reason", r.Reason), ("by", r.Requested.UserId), ("at", r.Requested.AtUtc), ("status", r.Status.ToString()));
        // Proposed lines are numbered from 1 and coded D/C like journal lines.
        for (int i = 0; i < proposal.Count; i++)
        {
            var l = proposal[i];
            Db.Execute(c, tx, """
                insert into journal_request_lines (request_id, line_no, account_code, side, amount, description, party_code)
                values (@id, @no, @acc, @side, @amt, @desc, @party)
                """, ("id", r.Id), ("no", i + 1), ("acc", l.AccountCode), ("side", l.Side == Side.Debit ? "D" : "C"),
                 ("amt", l.Amount.Amount), ("desc", l.Description), ("party", l.PartyCode));
        }
    }

    /// The document header with its current state, then its lines and references.
    private static void WriteDocument(DbConnection c, DbTransaction? tx, Document d)
    {
        // On conflict only the number, status, entry link, line count and the approval, posting
        // and cancellation stamps change. Type, date, partner, currency, notes, location,
        // validity, edition and tax adjustment keep the values from the first insert.
        Db.Execute(c, tx, """
            insert into documents (id, type_code, number, doc_date, company_id, branch_id, partner_id, currency, status,
                                   journal_entry_number, line_count, created_by, created_at, approved_by, approved_at,
                                   posted_by, posted_at, cancelled_by, cancelled_at, valid_until, edition_id, notes, location_id,
                                   tax_adjustment)
            values (@id, @type, @num, @date, @co, @br, @partner, @cur, @status, @entry, @lines, @cby, @cat,
                    @aby, @aat, @pby, @pat, @xby, @xat, @until, @edition, @notes, @location, @taxadj)
            on conflict (id) do update set number = excluded.number, status = excluded.status,
                journal_entry_number = excluded.journal_entry_number, line_count = excluded.line_count,
                approved_by = excluded.approved_by, approved_at = excluded.approved_at,
                posted_by = excluded.posted_by, posted_at = excluded.posted_at,
                cancelled_by = excluded.cancelled_by, cancelled_at = excluded.cancelled_at
            """, ("id", d.Id), ("type", d.Type.Code), ("num", d.Number), ("date", d.Date), ("co", d.CompanyId), ("br", d.BranchId), ("partner", d.PartnerId), ("cur", d.Currency.Code),
                 ("status", d.Status.ToString()), ("entry", d.JournalEntryNumber), ("lines", d.Lines.Count), ("cby", d.Created.UserId), ("cat", d.Created.AtUtc), ("aby", d.Approved?.UserId),
                 ("aat", d.Approved?.AtUtc), ("pby", d.Posted?.UserId), ("pat", d.Posted?.AtUtc), ("xby", d.Cancelled?.UserId), ("xat", d.Cancelled?.AtUtc), ("until", d.ValidUntil), ("edition", d.EditionId),
                 ("notes", d.Notes), ("location", d.LocationId), ("taxadj", d.TaxAdjustment));
        // The lines are numbered by position; an existing (document, line_no) row takes the
        // current values, and stored rows past the current line count are deleted.
        Db.Execute(c, tx, "delete from document_lines where document_id = @id and line_no > @count",
            ("id", d.Id), ("count", d.Lines.Count));
        for (int i = 0; i < d.Lines.Count; i++)
        {
            var l = d.Lines[i];
            Db.Execute(c, tx, """
                insert into document_lines (document_id, line_no, item_id, quantity, unit_price, discount, tax_rate, tax_category)
                values (@id, @no, @item, @q, @price, @disc, @tax, @cat)
                on conflict (document_id, line_no) do update set item_id = excluded.item_id, quantity = excluded.quantity,
                    unit_price = excluded.unit_price, discount = excluded.discount, tax_rate = excluded.tax_rate,
                    tax_category = excluded.tax_category
                """, ("id", d.Id), ("no", i + 1), ("item", l.ItemId), ("q", l.Quantity), ("price", l.UnitPrice), ("disc", l.DiscountAmount), ("tax", l.TaxRate),
                 ("cat", TaxCategories.Code(l.TaxCategory)));
        }
        // References already stored are skipped by `do nothing`, and references missing from the
        // list are not removed by this method.
        foreach (var r in d.References)
            Db.Execute(c, tx, """
                insert into document_references (document_id, referenced_id) values (@id, @ref)
                on conflict do nothing
                """, ("id", d.Id), ("ref", r));
    }
}
