/*
 * Builds companies from the Egyptian and UAE country packs with CompanySetup and runs the sales
 * and purchase operations in memory, checking ledger balances, stock quantities and user rights.
 * The nested Company wires one blueprint into a single Ledger, InventoryEngine, PostingEngine and
 * UnitOfWork, then seeds one customer, one supplier-printer and one book, so each test starts from
 * the same master data. Balances are read through the role mapping, so tests name roles such as
 * AP.Trade rather than account codes, and credit balances come out negative.
 */
using PublishingERP.Application;
using PublishingERP.Countries.Egypt;
using PublishingERP.Countries.UAE;
using PublishingERP.Domain;

namespace PublishingERP.Tests;

/// <summary>
/// The Application's operations over a company set up from a country pack, in memory: the kernel
/// is joined as the program joins it, with a unit of work that has no store.
/// </summary>
public class ApplicationTests
{
    /// <summary>
    /// Every invoice is dated here, inside 2026, the fiscal year the request opens with twelve open
    /// periods.
    /// </summary>
    private static readonly DateOnly March = new(2026, 3, 10);

    /// <summary>
    /// The 0.14 matches the Egyptian sale below, where 500 of revenue carries 70 of output tax; the
    /// admin password given here is the one PasswordHasher.Verify later accepts.
    /// </summary>
    private static SetupRequest Request(ICountryPack pack) => new("C1", "دار النشر", "B1", pack, pack.Currency,
        PrePublicationCostPolicy.Capitalize, 0.14m, 2026, "admin", "مدير النظام", "Secret#2026");

    /// <summary>A company built from its blueprint, with the services the sales and purchase pages use.</summary>
    private sealed class Company
    {
        /// <summary>
        /// Holds the chart, mapping, calendar, locations and admin that every other field below was
        /// built from.
        /// </summary>
        public readonly CompanyBlueprint Blueprint;
        public readonly AuditContext Audit = new(new SystemClock());
        public readonly Ledger Ledger = new();
        public readonly InventoryEngine Inventory;
        public readonly MasterDataService MasterData;
        public readonly SalesOperations Sales;
        public readonly PurchaseOperations Purchases;

        /// <summary>
        /// Order matters: the admin is signed in and every document type is defined before the unit
        /// of work runs, and the party registry is shared by posting, master data and both
        /// operation services, so the seeded parties are the ones invoices name.
        /// </summary>
        public Company(ICountryPack pack)
        {
            var bp = Blueprint = CompanySetup.Build(Request(pack), DateTime.UtcNow);
            Audit.SignIn(bp.Admin.UserId);
            var log = new AuditLog();
            var documents = new DocumentService(Audit, log);
            foreach (var t in bp.DocumentTypes) documents.DefineType(t);
            Inventory = new InventoryEngine(bp.Currency, Audit);
            foreach (var l in bp.Locations) Inventory.Register(l);
            var parties = new PartyRegistry();
            var posting = new PostingEngine(Ledger, bp.Chart, bp.Mapping, DefaultAccountingMatrix.Build(), bp.Calendar,
                Audit, log, parties);
            var transaction = new UnitOfWork(Audit, log, Ledger, Inventory, documents, bp.Calendar, bp.Chart, parties, bp.Policy);
            MasterData = new MasterDataService(bp.Chart, Ledger, Inventory, parties, Audit, log, mapping: bp.Mapping);
            Sales = new SalesOperations(documents, Inventory, posting, bp.Policy, parties, transaction, bp.Currency,
                bp.CompanyId, bp.BranchId);
            Purchases = new PurchaseOperations(documents, Inventory, posting, bp.Policy, parties, transaction, bp.Currency,
                bp.CompanyId, bp.BranchId);
            // The three saves run as one unit of work, so the seed data goes through the same path
            // as any other change.
            transaction.Run("SaveItem", () =>
            {
                MasterData.SaveParty(new Party("CUS-1", "مكتبة النور", PartyRoles.Customer));
                // Roles are flags, so one party can act as supplier and printer at once.
                MasterData.SaveParty(new Party("SUP-1", "مطبعة الأمل", PartyRoles.Supplier | PartyRoles.Printer));
                MasterData.SaveItem(new StockItem("BK1", "ديوان الشعر", StockItemKind.Book, Isbn: "9780306406157"));
            });
        }

        public string Account(string role) => Blueprint.Mapping.Resolve(role);
        /// <summary>
        /// Balances are in the company currency; a debit balance is positive and a credit balance
        /// negative, as AP.Trade at -2000 shows.
        /// </summary>
        public decimal Balance(string role) => Ledger.BalanceOf(Account(role), Blueprint.Currency.Code);
    }

    [Theory]
    [InlineData("EG", "EGP")]
    [InlineData("AE", "AED")]
    public void SetupFromACountryPackGivesAConsistentCompany(string code, string currency)
    {
        // The same checks hold for both packs; only the country and currency codes differ.
        var pack = code == "EG" ? EgyptPack.Instance : UaePack.Instance;
        var bp = CompanySetup.Build(Request(pack), DateTime.UtcNow);

        Assert.Equal(code, bp.CountryCode);
        Assert.Equal(currency, bp.Currency.Code);
        Assert.Equal(pack.SuggestedChart.Count, bp.Chart.All.Count);
        // Headers only sum their children; every mapped role lands on a postable account.
        Assert.False(bp.Chart.Get("1").IsPostable);
        // Every role in the mapping must resolve to a postable account, never to a header such as
        // 1.
        Assert.All(bp.Mapping.All, m => Assert.True(bp.Chart.Get(m.Value).IsPostable));
        Assert.Contains(bp.DocumentTypes, t => t.Code == SalesOperations.InvoiceType && t.AccountingEventType == "Sale.Cash");
        Assert.Contains(bp.DocumentTypes, t => t.Code == PurchaseOperations.InvoiceType);
        Assert.Equal(12, bp.Calendar.Periods.Count(p => p.Year == 2026 && !p.IsClosed));
        Assert.Equal(LocationKind.Own, Assert.Single(bp.Locations).Kind);
        Assert.True(bp.Admin.IsAdmin);
        Assert.Equal(Permission.All, bp.Admin.Permissions);
        // Permission.All must cover each single permission, checked flag by flag.
        Assert.All(Permissions.Each, p => Assert.True(bp.Admin.Permissions.HasFlag(p)));
        Assert.True(PasswordHasher.Verify("Secret#2026", bp.Admin.PasswordHash));
    }

    [Fact]
    public void SetupRefusesACompanyWithoutAPrePublicationPolicy()
    {
        // A null pre-publication policy alone is enough for Build to refuse.
        var r = Request(EgyptPack.Instance) with { PrePublicationPolicy = null };
        Assert.Throws<DomainException>(() => CompanySetup.Build(r, DateTime.UtcNow));
    }

    [Fact]
    public void PurchaseAndSaleInvoicesPostToTheLedgerAndToStock()
    {
        var c = new Company(EgyptPack.Instance);

        // 100 copies at 20 on credit: stock rises to 100, inventory is debited 2000 and trade
        // payables credited 2000.
        var (bought, entry) = c.Purchases.Buy(new PurchaseInvoice(March, PurchasePayment.Credit, "SUP-1",
            CompanySetup.MainWarehouseId, [new PurchaseLine("BK1", 100m, 20m)]));

        Assert.Equal(DocumentStatus.Posted, bought.Status);
        Assert.Equal(entry.Number, bought.JournalEntryNumber);
        Assert.Equal(100m, c.Inventory.QuantityAt("BK1", CompanySetup.MainWarehouseId));
        Assert.Equal(2000m, c.Balance("Inventory.Books"));
        Assert.Equal(-2000m, c.Balance("AP.Trade"));

        var (sold, revenue, cost) = c.Sales.Sell(new SalesInvoice(March, SalePayment.Cash, "CUS-1",
            CompanySetup.MainWarehouseId, [new SalesLine("BK1", 10m, 50m)]));

        Assert.Equal(DocumentStatus.Posted, sold.Status);
        Assert.Equal(revenue.Number, sold.JournalEntryNumber);
        Assert.Equal(90m, c.Inventory.QuantityAt("BK1", CompanySetup.MainWarehouseId));
        // 10 copies at 50 give 500 revenue plus 70 tax, so cash is debited 570.
        Assert.Equal(570m, c.Balance("Cash"));
        Assert.Equal(-500m, c.Balance("Revenue.Sales"));
        Assert.Equal(-70m, c.Balance("Tax.Output"));
        // Cost of goods is 10 copies at the purchase cost of 20, posted as a separate entry,
        // leaving 2000 - 200 = 1800 in inventory.
        Assert.Equal(200m, c.Balance("COGS"));
        Assert.Equal(200m, cost!.TotalDebit);
        Assert.Equal(1800m, c.Balance("Inventory.Books"));
        Assert.Equal(0m, c.Ledger.TrialBalanceDifference());
    }

    [Fact]
    public void ASaleBeyondTheStockLeavesNothingBehind()
    {
        var c = new Company(UaePack.Instance);

        // No stock of BK1 has been bought, so selling even one copy is refused.
        Assert.Throws<DomainException>(() => c.Sales.Sell(new SalesInvoice(March, SalePayment.Cash, "CUS-1",
            CompanySetup.MainWarehouseId, [new SalesLine("BK1", 1m, 50m)])));

        // The refused sale leaves neither a journal entry nor a stock move.
        Assert.Empty(c.Ledger.All);
        Assert.Empty(c.Inventory.Moves);
    }

    [Fact]
    public void AUsersRightsDecideWhatItMayDo()
    {
        var clerk = new UserAccount("clerk", "موظف المبيعات", "", true, DateTime.UtcNow,
            Permissions: Permission.Sales | Permission.Inventory);

        Assert.True(clerk.Can(Permission.Sales));
        // Can needs every flag asked for; Purchases is missing, so the pair fails, while CanAny
        // needs only one.
        Assert.False(clerk.Can(Permission.Sales | Permission.Purchases));
        Assert.True(clerk.CanAny(Permission.Sales | Permission.Purchases));
        // An inactive account can do nothing, an administrator everything, even rights it was not
        // given.
        Assert.False((clerk with { IsActive = false }).Can(Permission.Sales));
        Assert.True((clerk with { IsAdmin = true }).Can(Permission.Backup));

        // The guard the program sets at sign-in: a sale goes through, a purchase is refused.
        var c = new Company(EgyptPack.Instance);
        c.Purchases.Buy(new PurchaseInvoice(March, PurchasePayment.Cash, "SUP-1",
            CompanySetup.MainWarehouseId, [new PurchaseLine("BK1", 5m, 20m)]));
        // The purchase above ran as admin; from here on the clerk is signed in and its rights are
        // checked.
        c.Audit.SignIn(clerk.UserId);
        c.Audit.Guard = new PermissionGuard(clerk);

        c.Sales.Sell(new SalesInvoice(March, SalePayment.Cash, "CUS-1",
            CompanySetup.MainWarehouseId, [new SalesLine("BK1", 1m, 50m)]));
        Assert.Throws<DomainException>(() => c.Purchases.Buy(new PurchaseInvoice(March, PurchasePayment.Cash, "SUP-1",
            CompanySetup.MainWarehouseId, [new PurchaseLine("BK1", 5m, 20m)])));
        // 5 bought, 1 sold, and the refused purchase added nothing: 4 remain.
        Assert.Equal(4m, c.Inventory.QuantityAt("BK1", CompanySetup.MainWarehouseId));
    }
}
