/*
 * Runs each test against its own PostgreSQL database from TestDatabase, disposed by its using
 * statement. The AppRole collection keeps these tests from running in parallel with other tests in
 * that collection. Blueprint describes one Egyptian company. CompanyWithPostedJournal creates it
 * through the store, loads it back with KernelLoader, and wires a PostingEngine, a store-backed
 * UnitOfWork and VoucherOperations as a session does. It then posts one journal voucher. Most
 * tests then reload the company through KernelLoader and compare what came back against what went
 * in.
 */
using Npgsql;
using PublishingERP.Application;
using PublishingERP.Countries.Egypt;
using PublishingERP.Domain;
using PublishingERP.Persistence;

namespace PublishingERP.Tests;

/// <summary>The company kept in PostgreSQL: schema, first-run setup, commits, users, backup and the app role.</summary>
[Collection("AppRole")]
public sealed class PersistenceTests
{
    /// <summary>
    /// A fixed UTC time, so the blueprint and user records built with it compare equal after a
    /// round trip.
    /// </summary>
    private static readonly DateTime Now = new(2026, 1, 5, 9, 30, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds a new blueprint on every call, so the duplicate-setup check can try to create a
    /// second company from a fresh one.
    /// </summary>
    private static CompanyBlueprint Blueprint() => CompanySetup.Build(new SetupRequest("CO1", "دار الاختبار", "HQ",
        EgyptPack.Instance, EgyptPack.Instance.Currency, PrePublicationCostPolicy.Capitalize, 0.14m, 2026,
        "admin", "المدير", "Admin#2026pass"), Now);

    /// <summary>
    /// Each call gives a new audit context signed in as "admin", so a reload never shares state
    /// with the context that wrote the data.
    /// </summary>
    private static AuditContext SignedIn()
    {
        var audit = new AuditContext(new SystemClock());
        audit.SignIn("admin");
        return audit;
    }

    /// <summary>Sets up the company, then posts one journal voucher through the store as a session's unit of work does.</summary>
    private static (Document Document, JournalEntry Entry) CompanyWithPostedJournal(PostgresStore store)
    {
        // The company must exist before SingleCompanyId can return an id for KernelLoader.Load;
        // before setup it returns null.
        store.CreateCompany(Blueprint(), SignedIn());
        var audit = SignedIn();
        var k = KernelLoader.Load(store, KernelLoader.SingleCompanyId(store)!, audit);
        var posting = new PostingEngine(k.Ledger, k.Chart, k.Mapping, DefaultAccountingMatrix.Build(), k.Calendar, audit, k.Log, k.Parties);
        // The unit of work is given the store as well as the loaded kernel parts. That is why the
        // posted voucher is found after a reload in
        // APostedDocumentCommittedThroughTheStoreIsThereAfterAReload.
        var work = new UnitOfWork(audit, k.Log, store, k.Ledger, k.Inventory, k.Documents, k.Calendar, k.Chart, k.Parties,
            k.Catalog, k.Company, k.Budget, k.Policy, k.Pos, k.Covers, k.EntryRequests);
        var vouchers = new VoucherOperations(k.Documents, posting, k.Ledger, k.Chart, k.Mapping, k.Parties, work,
            k.BaseCurrency, k.CompanyId, k.BranchId, k.EntryRequests, audit);
        // Takes the first two postable accounts that are not party accounts, so the voucher needs
        // no party on either line.
        var plain = k.Chart.All.Where(a => a.IsPostable && !posting.IsPartyAccount(a.Code)).Take(2).ToArray();
        // Debits 250 to the first account and credits 250 to the second, so the voucher balances.
        return vouchers.Journal(new JournalVoucher(new DateOnly(2026, 3, 1), "قيد اختبار",
            [new VoucherLine(plain[0].Code, 250m, 0m), new VoucherLine(plain[1].Code, 0m, 250m)]));
    }

    [Fact]
    public void EnsureDatabaseMigratesOnceAndRefusesASchemaFromANewerProgram()
    {
        using var db = new TestDatabase();
        // A fresh database is already at the last available migration, so running Migrate again
        // applies nothing.
        Assert.Equal(SchemaMigrator.Available()[^1].Version, db.Admin.SchemaVersion(db.Name));
        Assert.Empty(db.Store.Migrate());

        // Recording version 999 makes the schema look newer than this program. EnsureDatabase must
        // then refuse it and report 999 as the database's version.
        db.Execute("insert into schema_migrations (version, name) values (999, 'later')");
        var e = Assert.Throws<SchemaTooNewException>(() => db.Admin.EnsureDatabase(db.Name));
        Assert.Equal(999, e.Database);
    }

    [Fact]
    public void ACompanySetUpLoadsBackWithItsChartMappingPeriodsTypesAndAdministrator()
    {
        using var db = new TestDatabase();
        Assert.Null(KernelLoader.SingleCompanyId(db.Store));
        var bp = Blueprint();
        db.Store.CreateCompany(bp, SignedIn());

        var k = KernelLoader.Load(db.Store, KernelLoader.SingleCompanyId(db.Store)!, SignedIn());
        // Compares the loaded company with the blueprint it was made from: identity, currency,
        // chart, mapping, periods with their closed flags, document types, VAT rate and
        // administrator. Collections are ordered first, so load order does not matter.
        Assert.Equal(("CO1", "دار الاختبار", "HQ", bp.CountryCode), (k.CompanyId, k.CompanyName, k.BranchId, k.CountryCode));
        Assert.Equal(bp.Currency, k.BaseCurrency);
        Assert.Equal(bp.Chart.All.OrderBy(a => a.Code), k.Chart.All.OrderBy(a => a.Code));
        Assert.Equal(bp.Mapping.All.OrderBy(m => m.Key), k.Mapping.All.OrderBy(m => m.Key));
        Assert.Equal(bp.Calendar.Periods.Select(p => (p.Year, p.Month, p.IsClosed)).Order(),
            k.Calendar.Periods.Select(p => (p.Year, p.Month, p.IsClosed)).Order());
        Assert.Equal(bp.DocumentTypes.OrderBy(t => t.Code), k.Documents.Types.OrderBy(t => t.Code));
        Assert.Equal(bp.Policy.DefaultVatRate, k.Policy.DefaultVatRate);
        Assert.Equal(bp.Admin, new PostgresUserDirectory(db.Store).Find(bp.Admin.UserId));

        // First-run setup never runs over a company that is there.
        Assert.Throws<DomainException>(() => db.Store.CreateCompany(Blueprint(), SignedIn()));
    }

    [Fact]
    public void APostedDocumentCommittedThroughTheStoreIsThereAfterAReload()
    {
        using var db = new TestDatabase();
        var (document, entry) = CompanyWithPostedJournal(db.Store);

        // Loads by the literal id "CO1", the id the blueprint gives the company.
        var k = KernelLoader.Load(db.Store, "CO1", SignedIn());
        var stored = Assert.Single(k.Documents.All);
        Assert.Equal((document.Id, document.Number, DocumentStatus.Posted, entry.Number),
            (stored.Id, stored.Number, stored.Status, stored.JournalEntryNumber));
        var reloaded = Assert.Single(k.Ledger.Entries);
        Assert.Equal(entry.Lines, reloaded.Lines);
        Assert.Equal(entry.Description, reloaded.Description);
        // The audit log is reloaded too, with the posting event of this document in it.
        Assert.Contains(k.Log.Events, e => e.Action == "Document.Posted" && e.TargetId == document.Id);
    }

    [Fact]
    public void ALoadRecordedOnTheServerReplaysFromTheSnapshotAndRefusesWrites()
    {
        using var db = new TestDatabase();
        CompanyWithPostedJournal(db.Store);
        // Loads once through a recording connection, which fills the snapshot with what the load
        // read from the live database.
        var (recording, snapshot) = QuerySnapshot.Recording(() => new NpgsqlConnection(db.ConnectionString));
        var served = KernelLoader.Load(recording, KernelLoader.SingleCompanyId(recording)!, SignedIn());

        // The snapshot makes a JSON round trip before it becomes a read-only store. The load from
        // it must match the live load, and any Commit through it must throw.
        var replica = QuerySnapshot.FromJson(snapshot.ToJson()).ReadOnlyStore();
        var k = KernelLoader.Load(replica, KernelLoader.SingleCompanyId(replica)!, SignedIn());
        Assert.Equal(served.Chart.All.OrderBy(a => a.Code), k.Chart.All.OrderBy(a => a.Code));
        Assert.Equal(served.Documents.All.Single().Date, k.Documents.All.Single().Date);
        Assert.Equal(served.Ledger.Entries.Single().Lines, k.Ledger.Entries.Single().Lines);
        Assert.Throws<InvalidOperationException>(() => replica.Commit(new ChangeSet { VatRate = 0.1m }));
    }

    [Fact]
    public void TheUserDirectoryAddsFindsAndUpdatesAUser()
    {
        using var db = new TestDatabase();
        var users = new PostgresUserDirectory(db.Store);
        // The database has no company here, so the clerk is the only user and Count is 1.
        var clerk = new UserAccount("clerk", "موظف المبيعات", "hash", true, Now, Permissions: Permission.Sales, Language: "en");
        users.Add(clerk);
        Assert.Equal(clerk, users.Find("clerk"));

        // A record copy that changes the name, deactivates the user and widens the permissions.
        // Update must store all three.
        var changed = clerk with { DisplayName = "موظف", IsActive = false, Permissions = Permission.Sales | Permission.Reports };
        users.Update(changed, "admin", Now.AddDays(1));
        Assert.Equal(changed, users.Find("clerk"));
        Assert.Equal(1, users.Count());
        Assert.Null(users.Find("nobody"));
        // Updating a user id that was never added is refused.
        Assert.Throws<DomainException>(() => users.Update(changed with { UserId = "nobody" }, "admin", Now));
    }

    [Fact]
    public void ABackupRestoredIntoANewDatabaseHoldsTheSameData()
    {
        using var db = new TestDatabase();
        CompanyWithPostedJournal(db.Store);
        var file = Path.Combine(Path.GetTempPath(), db.Name + ".backup");
        try
        {
            db.Admin.Backup(db.Name, file);
            // Restores under a new database name, so the original stays open for the comparison.
            var restored = db.Admin.Restore(file, db.NewName());

            Assert.Equal(db.Store.Totals(), restored.Totals());
            var before = KernelLoader.Load(db.Store, "CO1", SignedIn());
            var after = KernelLoader.Load(restored, KernelLoader.SingleCompanyId(restored)!, SignedIn());
            Assert.Equal(before.Chart.All.OrderBy(a => a.Code), after.Chart.All.OrderBy(a => a.Code));
            Assert.Equal(before.Ledger.Entries.Single().Lines, after.Ledger.Entries.Single().Lines);
            // The audit events must match as well as the chart and ledger lines.
            Assert.Equal(before.Log.Events, after.Log.Events);
        }
        finally
        {
            // The backup file is removed even when an assertion fails.
            File.Delete(file);
        }
    }

    [Fact]
    public void TheAppRoleCanOpenTheCompanyOnceItIsSetUp()
    {
        using var db = new TestDatabase();
        db.Store.CreateCompany(Blueprint(), SignedIn());

        // The role is created only after setup, so its grants cover the tables that exist at that
        // point.
        var app = db.Admin.EnsureAppRole(db.Name);
        // A second DatabaseAdmin that connects as the app role instead of the owner.
        var asApp = new DatabaseAdmin(cs => new NpgsqlConnection(cs), app, null);
        Assert.True(asApp.IsAppRole);
        Assert.True(asApp.ReadyForAppRole(db.Name));
        var store = asApp.StoreFor(db.Name);
        Assert.Equal("دار الاختبار", KernelLoader.Load(store, KernelLoader.SingleCompanyId(store)!, SignedIn()).CompanyName);

        // A table made after the grants stays out of the role's reach, and the check says so.
        db.Execute("create table later_table (id int)");
        // The table created after the grants makes the readiness check fail again.
        Assert.False(asApp.ReadyForAppRole(db.Name));
    }
}
