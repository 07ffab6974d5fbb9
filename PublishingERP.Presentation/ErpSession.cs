/*
 * Holds the store, audit context, user directory, sign-in service and clock for one run of the
 * app, together with every application service built over the currently loaded kernel. Open finds
 * the database's single company, loads its kernel and constructs the session. Build then creates
 * one posting engine and one unit of work and passes them, with kernel parts, into each operations
 * and query service. Reload loads the kernel again from the store, and Replace rebuilds every
 * service over it before raising KernelReplaced, so pages holding service references should
 * re-read them after that event. Store, Audit, SignIn and Clock are not rebuilt by Replace.
 */
using System;
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Persistence;

namespace PublishingERP.Presentation;

/// <summary>
/// The running model and the current user.
/// </summary>
public sealed class ErpSession
{
    /// <summary>
    /// Build does not touch Gateway, so a gateway assigned after construction survives Replace and
    /// Reload.
    /// </summary>
    public ICommandGateway Gateway { get; set; } = LocalCommandGateway.Instance;

    /// <summary>
    /// Private: callers obtain a session through Open, which resolves the company id and loads the
    /// kernel first.
    /// </summary>
    private ErpSession(PostgresStore store, AuditContext audit, LoadedKernel kernel, IClock clock)
    {
        Clock = clock;
        Store = store;
        Audit = audit;
        Users = new PostgresUserDirectory(store);
        SignIn = new SignInService(Users, audit);
        // Build runs last because it reads Audit and Store, which must already be assigned at this
        // point.
        Build(kernel);
    }

    /// <summary>
    /// Called from the constructor and from Replace. Every service property is reassigned from the
    /// given kernel, so the session keeps nothing built over the previous kernel.
    /// </summary>
    private void Build(LoadedKernel kernel)
    {
        AuditContext audit = Audit;
        Kernel = kernel;
        // This single PostingEngine is handed to every service below that posts. The single
        // UnitOfWork is likewise shared by every service that takes Transaction, so they all work
        // through the same instances.
        Posting = new PostingEngine(kernel.Ledger, kernel.Chart, kernel.Mapping,
            DefaultAccountingMatrix.Build(), kernel.Calendar, audit, kernel.Log, kernel.Parties);
        Transaction = new UnitOfWork(audit, kernel.Log, Store,
            kernel.Ledger, kernel.Inventory, kernel.Documents, kernel.Calendar, kernel.Chart, kernel.Parties,
            kernel.Catalog, kernel.Company, kernel.Budget, kernel.Policy, kernel.Pos, kernel.Covers,
            kernel.EntryRequests);
        MasterData = new(kernel.Chart, kernel.Ledger, kernel.Inventory, kernel.Parties,
            audit, kernel.Log, kernel.Catalog, kernel.Company, kernel.Budget, kernel.Mapping, kernel.Pos,
            kernel.EntryRequests);
        // MasterData is built before the services that use it. Operations, PrintOrders and
        // Warehouse receive it through an initializer, while Charts, Imports and Budgets take it
        // as a constructor argument.
        Operations = new(kernel.Documents, kernel.Inventory, Posting, kernel.Policy, Transaction, kernel.BaseCurrency)
        {
            MasterData = MasterData,
        };
        Vouchers = new(kernel.Documents, Posting, kernel.Ledger, kernel.Chart, kernel.Mapping, kernel.Parties, Transaction,
            kernel.BaseCurrency, kernel.CompanyId, kernel.BranchId, kernel.EntryRequests, audit);
        Charts = new(kernel.Chart, kernel.Mapping, MasterData, Transaction);
        Sales = new(kernel.Documents, kernel.Inventory, Posting, kernel.Policy, kernel.Parties, Transaction,
            kernel.BaseCurrency, kernel.CompanyId, kernel.BranchId);
        Purchases = new(kernel.Documents, kernel.Inventory, Posting, kernel.Policy, kernel.Parties, Transaction,
            kernel.BaseCurrency, kernel.CompanyId, kernel.BranchId);
        ExpenseInvoices = new(kernel.Documents, Posting, kernel.Chart, kernel.Mapping, kernel.Parties, Transaction, kernel.Policy,
            kernel.BaseCurrency, kernel.CompanyId, kernel.BranchId);
        PrintOrders = new(kernel.Documents, kernel.Catalog, kernel.Parties, Transaction,
            kernel.BaseCurrency, kernel.CompanyId, kernel.BranchId)
        {
            MasterData = MasterData,
        };
        PurchaseOrders = new(kernel.Documents, kernel.Inventory, kernel.Parties, Transaction,
            kernel.BaseCurrency, kernel.CompanyId, kernel.BranchId);
        Imports = new(MasterData, kernel.Parties, kernel.Inventory, Transaction);
        Numbering = new(kernel.Documents, Transaction, kernel.CompanyId, kernel.BranchId);
        CompanySettings = new(kernel.Policy, Transaction, audit, kernel.Log, kernel.CompanyId);
        // OpeningStock takes the Vouchers service, so Vouchers must be built before this line.
        OpeningStock = new(kernel.Documents, kernel.Inventory, kernel.Ledger, kernel.Chart, kernel.Mapping, Vouchers, Transaction,
            kernel.BaseCurrency, kernel.CompanyId, kernel.BranchId);
        Stocktakes = new(kernel.Documents, kernel.Inventory, Posting, Transaction,
            kernel.BaseCurrency, kernel.CompanyId, kernel.BranchId);
        AuthorRights = new(kernel.Catalog, kernel.Documents, Posting, Transaction,
            kernel.BaseCurrency, kernel.CompanyId, kernel.BranchId);
        Budgets = new(kernel.Budget, MasterData, kernel.Chart, kernel.Ledger, Transaction, kernel.BaseCurrency);
        Transfers = new(kernel.Documents, kernel.Inventory, Transaction, kernel.BaseCurrency,
            kernel.CompanyId, kernel.BranchId);
        // Warehouse receives the posting engine's PartyAccounts rather than the engine itself, so
        // Posting must already be assigned.
        Warehouse = new(kernel.Inventory, Transaction, kernel.Documents, kernel.Ledger, Posting.PartyAccounts,
            kernel.BaseCurrency, kernel.CompanyId, kernel.BranchId)
        {
            Untracked = kernel.IssueUntracked,
            MasterData = MasterData,
        };
        // PointOfSale receives the Sales service built above, so the two share that instance.
        PointOfSale = new(kernel.Pos, kernel.Documents, kernel.Inventory, Posting, kernel.Policy, Sales, kernel.Ledger,
            Transaction, audit, kernel.BaseCurrency, kernel.CompanyId, kernel.BranchId);
        Covers = new(kernel.Covers, kernel.Inventory, Transaction, audit);
        Quotations = new(kernel.Documents, kernel.Inventory, kernel.Policy, kernel.Parties, Transaction, kernel.BaseCurrency,
            kernel.CompanyId, kernel.BranchId);
        Periods = new(kernel.Calendar, kernel.Ledger, kernel.Chart, kernel.Mapping, Posting, Transaction, kernel.BaseCurrency);
        Queries = new(kernel.Chart, kernel.Ledger);
        // Exports depends on Queries, which is constructed on the line before.
        Exports = new(kernel.Parties, kernel.Inventory, kernel.Chart, kernel.Catalog, kernel.Ledger, Queries,
            kernel.BaseCurrency);
        TitleProfit = new(kernel.Documents, kernel.Inventory, kernel.Catalog, kernel.BaseCurrency);
        EditionCosts = new(kernel.Documents, kernel.Ledger, kernel.Mapping, kernel.Inventory);
    }

    /// <summary>
    /// Install a freshly reloaded model in-place, so every page sees the same service boundaries
    /// and read projection.
    /// </summary>
    public void Replace(LoadedKernel kernel)
    {
        Build(kernel);
        // The event fires only after Build has reassigned every service, so handlers read the new
        // kernel and services.
        KernelReplaced?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Load the model again from the store and install it.</summary>
    public void Reload()
    {
        // Reuses the current kernel's CompanyId and the existing audit context, so the reload
        // stays on the same company and audit trail.
        Replace(KernelLoader.Load(Store, Kernel.CompanyId, Audit));
    }

    public event EventHandler? KernelReplaced;

    public PostgresStore Store { get; }

    public AuditContext Audit { get; }

    /// <summary>
    /// Holds null! only until the constructor's Build call assigns it; the same holds for each
    /// service property below.
    /// </summary>
    public LoadedKernel Kernel { get; private set; } = null!;

    public PostingEngine Posting { get; private set; } = null!;

    public UnitOfWork Transaction { get; private set; } = null!;

    public MasterDataService MasterData { get; private set; } = null!;

    public PublishingOperations Operations { get; private set; } = null!;

    public VoucherOperations Vouchers { get; private set; } = null!;

    public ChartOperations Charts { get; private set; } = null!;

    public SalesOperations Sales { get; private set; } = null!;

    public QuotationOperations Quotations { get; private set; } = null!;

    public TransferOperations Transfers { get; private set; } = null!;

    public WarehouseOperations Warehouse { get; private set; } = null!;

    public PosOperations PointOfSale { get; private set; } = null!;

    public CoverOperations Covers { get; private set; } = null!;

    public ImportOperations Imports { get; private set; } = null!;

    public NumberingOperations Numbering { get; private set; } = null!;

    public CompanySettingsOperations CompanySettings { get; private set; } = null!;

    public AuthorRightsOperations AuthorRights { get; private set; } = null!;

    public StocktakeOperations Stocktakes { get; private set; } = null!;

    public OpeningStockOperations OpeningStock { get; private set; } = null!;

    public BudgetOperations Budgets { get; private set; } = null!;

    public ExportOperations Exports { get; private set; } = null!;

    public PrintOrderOperations PrintOrders { get; private set; } = null!;

    public PurchaseOrderOperations PurchaseOrders { get; private set; } = null!;

    public PurchaseOperations Purchases { get; private set; } = null!;

    public ExpenseOperations ExpenseInvoices { get; private set; } = null!;

    public PeriodOperations Periods { get; private set; } = null!;

    public LedgerQueries Queries { get; private set; } = null!;

    public EditionCostQueries EditionCosts { get; private set; } = null!;

    public TitleProfitQueries TitleProfit { get; private set; } = null!;

    public IUserDirectory Users { get; private set; }

    /// <summary>
    /// Later readers of Users and UserAdmin see the new directory. SignIn was constructed with the
    /// earlier one and is not rebuilt here.
    /// </summary>
    public void UseUsers(IUserDirectory users) => Users = users;

    public SignInService SignIn { get; }

    public Currency Currency => Kernel.BaseCurrency;

    public IClock Clock { get; }

    /// <summary>The injected document renderer. Null when none is set.</summary>
    public PrintService? Print { get; set; }

    /// <summary>
    /// The signed-in user's access. Null while signed out.
    /// </summary>
    public UserAccount? CurrentUser { get; set; }

    /// <summary>
    /// A new UserAdministration is created on each read, over the current Users directory and the
    /// current kernel's inventory.
    /// </summary>
    public UserAdministration UserAdmin => new(Users, Clock, Kernel.Inventory);

    /// <summary>
    /// May the current user perform this? False when no one is signed in.
    /// </summary>
    public bool Can(Permission p) => CurrentUser?.Can(p) ?? false;

    /// <summary>Today by the wall clock the app was handed.</summary>
    public DateOnly Today => DateOnly.FromDateTime(Clock.UtcNow.ToLocalTime());

    /// <summary>
    /// Open the one ledger and load it. Null when the database has no Company yet.
    /// </summary>
    public static ErpSession? Open(PostgresStore store, IClock clock)
    {
        string? id = KernelLoader.SingleCompanyId(store);
        // With no company id there is nothing to load, so the caller gets null instead of a
        // session.
        if (id is null)
        {
            return null;
        }
        // One audit context on the supplied clock is created here. It is shared by the initial
        // kernel load and by the session, including every later Reload.
        AuditContext audit = new(clock);
        return new ErpSession(store, audit, KernelLoader.Load(store, id, audit), clock);
    }
}
