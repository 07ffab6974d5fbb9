using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using PublishingERP.Application;
using PublishingERP.Domain;

namespace PublishingERP.Presentation;

/// <summary>The main window: ribbon tabs up top, a strip of open documents below, and one of them on
/// stage. Launching a command opens it once; coming back brings the same one forward, with everything
/// still there — form half written, filter chosen. That way of working (keep what is open, come back to
/// it) is most of what makes heavy screen software feel usable; forgetting a half-written voucher is
/// the quick way to make one.</summary>
public sealed class WorkspaceViewModel : ObservableObject
{
    private readonly ShellViewModel _shell;
    private readonly ErpSession _session;
    private TabView _selectedTab;
    private DocumentTab _active;
    private bool _searchOpen;
    private RelayCommand? _licenseAction;
    private string? _dialogOwner;
    private string _searchText = "";
    private IReadOnlyList<CommandView> _results = Array.Empty<CommandView>();
    private readonly List<CommandView> _allCommands = [];
    /// <summary>
    /// This key is shared by Execute's unlock check, Build and CloseDocument, so all three must
    /// agree on it.
    /// </summary>
    public const string DeveloperPage = "devtools";
    private DialogViewModel? _dialog;
    private string _updateBanner = "";
    private bool _online = true;
    private int _pendingRequests;
    private RelayCommand? _openRequests;

    public ObservableCollection<DocumentTab> Documents { get; } = [];

    public WorkspaceViewModel(ShellViewModel shell, ErpSession session, UserAccount user)
    {
        _shell = shell;
        _session = session;
        User = user;
        Face = shell.Face;
        Tabs = CommandCatalog.TabsOf(Face).Select(t => new TabView(t.Id, t.Title, t.Groups.Select((g, gi) => new GroupView(g.Title, g.Commands.Select(c =>
        {
            // Availability is fixed when the workspace is built. A role change needs a new
            // workspace before buttons and search reflect it.
            var view = new CommandView(c, $"{t.Title} ‹ {g.Title}", this, c.Page is null || Allows(c.Page));
            _allCommands.Add(view); return view;
        }).ToList(), GroupView.Tones[gi % GroupView.Tones.Length])).ToList())).ToList();

        // The slow reports (sales by title, the cost register) live on a page of their own; they are
        // still commands, so they belong in the search list.
        if (!IsWarehouse)
        {
            // The extra reports are added only to the search list, not to the ribbon tabs, and
            // only outside the warehouse face.
            foreach (var g in CommandCatalog.MoreReports.Groups)
                foreach (var c in g.Commands)
                    _allCommands.Add(new CommandView(c, $"{CommandCatalog.MoreReports.Title} ‹ {g.Title}", this,
                        c.Page is null || Allows(c.Page)));
        }

        // Single throws if the face's catalog lacks its starting tab, so every face must define
        // "WhStock" or "Accounts".
        _selectedTab = Tabs.Single(t => t.Id == (IsWarehouse ? "WhStock" : "Accounts"));

        var home = new DocumentTab("home", Texts.Get("Doc.Home"), "Icon.Home",
            NewHome(), canClose: false, CloseDocument);
        Documents.Add(home);
        _active = home;
        // The count is taken once at start-up and then only after changes or entry dialogs close.
        RefreshPending();

        OpenSearch = new RelayCommand(() => { SearchText = ""; IsSearchOpen = true; });
        CloseSearch = new RelayCommand(() => IsSearchOpen = false);
        
        RunFirstResult = new RelayCommand(() =>
        {
            // Barcode search: a stocktaker who shows the code and presses Enter expects the item's
            // balances, not the search box's first guess at what "004118251" might mean.
            if (IsWarehouse && WarehouseSearch.Exact(_session.Kernel.Inventory, SearchText) is { } item)
            {
                IsSearchOpen = false;
                // The item's ISBN is preferred as the balances filter; the item id is used only
                // when the ISBN is null or empty.
                OpenBalancesOf(string.IsNullOrEmpty(item.Isbn) ? item.Id : item.Isbn);
                return;
            }
            // Unavailable commands are skipped, so Enter never runs a command the user's role
            // would refuse.
            if (Results.FirstOrDefault(r => r.IsAvailable) is { } first)
            {
                IsSearchOpen = false;
                Execute(first.Command);
            }
        });
        GoHome = new RelayCommand(() =>
        {
            // Reload rather than keep the instance: the dashboard's figures come out of the ledger it
            // was built on, and a posting made since would otherwise leave the home page stating the
            // old totals until you open it anew — the first impression, stale.
            home.Content = NewHome();
            // The content is replaced before activation. Because home is then usually not the
            // active tab, the setter's own rebuild also runs; both produce a fresh dashboard.
            ActiveDocument = home;
        });

        OpenUpdates = new RelayCommand(() => Open("Updates"));
        // The call is fire-and-forget. It cannot fault the constructor because the method catches
        // its own exceptions.
        _ = CheckForUpdateQuietly();
    }

    /// <summary>Which set of screens this workspace shows: "warehouse" for the warehouse face, with
    /// its own screens over the same accounting database.</summary>
    public string Face { get; }

    /// <summary>True in the warehouse face — the room where items are labels, quantities are what is
    /// on the shelves, and money belongs to somebody else.</summary>
    public bool IsWarehouse => Face == "warehouse";

    private bool Allows(string page) => CommandCatalog.Allows(User, page, Face);

    private object NewHome() => IsWarehouse
        ? new WarehouseHomeViewModel(_session, User, WarehouseScope) { OpenCommand = Open, CanPairPhone = _shell.IsCloud }
        : new DashboardViewModel(_session, Open);

    /// <summary>The warehouse a storekeeper is restricted to in the warehouse face; a clerk watching
    /// other rooms has none and sees all of them.</summary>
    public string? WarehouseScope => IsWarehouse ? User.RestrictedWarehouse() : null;

    public void OpenBalancesOf(string search)
    {
        Open("WhBalances");
        // Open may land on a refused or locked page. The filter is set only if the active tab
        // really holds the balances page.
        if (ActiveDocument.Content is WhBalancesViewModel balances) balances.SearchText = search;
    }

    /// <summary>Raised when a newer version is found while the program is already running; the text
    /// comes out of the <see cref="UpdateManifest"/>.</summary>
    public string UpdateBanner
    {
        get => _updateBanner;
        private set { if (Set(ref _updateBanner, value)) Raise(nameof(HasUpdateBanner)); }
    }

    public bool HasUpdateBanner => UpdateBanner.Length > 0;

    public RelayCommand OpenUpdates { get; }

    /// <summary>Asks the site for a newer version without telling anyone off when there is none: offline
    /// is the ordinary state of a store with one internet connection for everything, and a dead end
    /// dressed as an error would teach people to ignore the banner.</summary>
    public async System.Threading.Tasks.Task CheckForUpdateQuietly()
    {
        if (_shell.Updates is not { } updates) return;
        // The context is captured before the await, so the results can be posted back to the
        // thread that started the check.
        var ui = System.Threading.SynchronizationContext.Current;
        try
        {
            // The check runs on the thread pool, so a slow or hanging connection never blocks the
            // window.
            var update = await Task.Run(() => updates.CheckAsync());
            // Whatever the check turned up about where the cloud lives is news whether or not there is
            // an update to apply — a redeploy at a new address is precisely when there is none.
            if (updates.LatestCloud is { } cloud && _shell.CloudAddressChanged is { } changed)
            {
                // Without a synchronization context the handlers run directly on the current
                // thread. With one, they are posted so bound properties change on the UI thread.
                if (ui is null) changed(cloud);
                else ui.Post(_ => changed(cloud), null);
            }
            if (update is null) return;
            var text = Texts.Format("Update.Banner", Display.Isolate(update.Version.ToString()));
            if (ui is null) UpdateBanner = text;
            else ui.Post(_ => UpdateBanner = text, null);
        }
        catch (Exception) { /* a store with no internet is not a store with a problem */ }
    }

    /// <summary>A store far from the cloud is the normal case, not a fault: the workspace shows
    /// whether it is connected, but nothing is unusable.</summary>
    public bool IsCloud => _shell.IsCloud;

    /// <summary>Whether the connection to the cloud is up, as last reported to
    /// <see cref="ConnectionChanged"/>.</summary>
    public bool IsOnline
    {
        get => _online;
        private set { if (Set(ref _online, value)) Raise(nameof(CloudStatusText)); }
    }

    public string CloudStatusText => Texts.Get(_online ? "Cloud.Status.Online" : "Cloud.Status.Offline");

    /// <summary>
    /// Only a change of state raises the status text.
    /// </summary>
    public void ConnectionChanged(bool online) => IsOnline = online;

    /// <summary>The standing of this installation's access (see <see cref="LicenseStatus"/>); the bar
    /// here is a prompt rather than an alarm.</summary>
    public LicenseStatus? License => LicenseStatus.Of(_shell);

    public bool HasLicenseStatus => License is not null;
    public string LicenseText => License?.Text ?? "";
    public string LicenseTone => License?.Tone ?? "";
    public string LicenseActionText => License?.ActionText ?? "";
    public bool HasLicenseAction => License?.ActionText is not null;
    /// <summary>
    /// The command is created once. It reads the notice at click time, so it always passes the
    /// current standing.
    /// </summary>
    public RelayCommand LicenseAction => _licenseAction ??= new RelayCommand(() => _shell.OpenActivation(License?.Notice));

    /// <summary>Called after a sync, install or activation may have changed the site's standing:
    /// everything that reads it here is told about it.</summary>
    public void LicenseChanged()
    {
        // License is computed on every read, so each dependent property must be raised or its
        // binding keeps the old text.
        Raise(nameof(License)); Raise(nameof(HasLicenseStatus)); Raise(nameof(LicenseText));
        Raise(nameof(LicenseTone)); Raise(nameof(LicenseActionText)); Raise(nameof(HasLicenseAction));
    }

    /// <summary>Live pages are rebuilt whole after a data change; the rest reload themselves. The home
    /// page is rebuilt only when it is on stage, and a live page behind an open dialog is reloaded
    /// instead, so the dialog's owner is not swapped out from under it.</summary>
    public void DataChanged()
    {
        // The fiscal year is raised first because a posting or period close can move the earliest
        // open year.
        Raise(nameof(FiscalYearText));
        RefreshPending();
        foreach (var doc in Documents)
        {
            if (doc.Page == "home")
            {
                // An inactive home tab is left as it is. ActiveDocument rebuilds it when it comes
                // forward, so rebuilding it here would be wasted work.
                if (ReferenceEquals(doc, _active)) doc.Content = NewHome();
                continue;
            }
            // A live page that owns the open dialog is not replaced. Its content is left alone
            // until the dialog's close callback rebuilds it.
            if (LivePages.Contains(doc.Page) && !(HasDialog && _dialogOwner == doc.Page))
            {
                // A failed rebuild leaves the previous content in place. Only domain and cloud
                // failures are swallowed; anything else propagates out of DataChanged.
                try { doc.Content = WithAdds(doc.Page, Build(doc.Page)); }
                catch (Exception ex) when (ex is DomainException or CloudException)
                { /* the old screen stays until the next poll */ }
                continue;
            }
            // Non-live pages keep their instance and refresh in place, so filters and half-typed
            // input survive a data change.
            if (doc.Content is IRefreshable r) r.Reload();
        }
    }

    public UserAccount User { get; }
    public string CompanyName => CompanyText.Name(_session);
    public string UserText => Texts.Format("Shell.SignedInAs", User.DisplayName);

    /// <summary>The bar shows the open year that ends first: in March that is still last year, and a
    /// prefilled "opening 2026" in April is the mistake the half year of overlap makes too easy.</summary>
    public string FiscalYearText
    {
        get
        {
            // This takes the smallest year among unclosed periods, and the latest year when every
            // period is closed. With 2025 and 2026 open the bar says 2025; with both closed it
            // says 2026. Max throws if the calendar has no periods at all.
            var year = _session.Kernel.Calendar.Periods.Where(p => !p.IsClosed).Select(p => (int?)p.Year).Min()
                       ?? _session.Kernel.Calendar.Periods.Max(p => p.Year);
            return Texts.Format("Status.FiscalYear", year);
        }
    }

    public string CurrencyText => Texts.Format("Status.Currency", _session.Currency.Code);

    public string SearchHint => Texts.Get(IsWarehouse ? "Wh.Search.Hint" : "Search.Hint");

    /// <summary>Shown in the corner only in the warehouse face, where nobody would otherwise know
    /// which of the two programs they are in; empty — and so blank — in the day job.</summary>
    public string FaceText => IsWarehouse ? Texts.Get("App.Name.Warehouse") : "";
    public bool HasFaceText => IsWarehouse;

    /// <summary>A storekeeper's bar says which warehouse they are in, on the one screen they watch
    /// all day.</summary>
    public string WarehouseText
        => WarehouseScope is { } w ? Texts.Format("Shell.Warehouse", Names.Location(_session, w)) : "";

    public bool HasWarehouseText => WarehouseScope is not null;

    public IReadOnlyList<TabView> Tabs { get; }

    /// <summary>
    /// A null selection from the ribbon binding is dropped, keeping the last tab selected.
    /// </summary>
    public TabView SelectedTab { get => _selectedTab; set { if (value is not null) Set(ref _selectedTab, value); } }

    public void SelectTab(string id) => SelectedTab = Tabs.Single(t => t.Id == id);

    public DocumentTab ActiveDocument
    {
        get => _active;
        set
        {
            // Null is ignored, so the stage always holds a document, even if a binding pushes
            // null.
            if (value is null) return;
            // Bringing home forward from another tab rebuilds its figures. Setting home while it
            // is already active keeps the same instance.
            if (value.Page == "home" && !ReferenceEquals(value, _active))
                value.Content = NewHome();
            Set(ref _active, value);
        }
    }

    /// <summary>The search box's commands: open it empty, close it, and run the top match.</summary>
    public RelayCommand OpenSearch { get; }
    public RelayCommand CloseSearch { get; }
    public RelayCommand RunFirstResult { get; }
    public RelayCommand GoHome { get; }

    public bool IsSearchOpen { get => _searchOpen; set => Set(ref _searchOpen, value); }

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Null becomes "", and unchanged text skips the search.
            if (!Set(ref _searchText, value ?? "")) return;
            var q = CommandCatalog.Normalize(_searchText);
            // An empty or blank query clears the results. Otherwise available commands sort first,
            // then by ordinal title. A match on the ribbon path counts as much as one on the
            // title, so "Sales" finds everything under a Sales group.
            Results = q.Length == 0 ? [] : _allCommands
                .Where(c => CommandCatalog.Normalize(c.Title).Contains(q) || CommandCatalog.Normalize(c.Path).Contains(q))
                .OrderByDescending(c => c.IsAvailable).ThenBy(c => c.Title, StringComparer.Ordinal).ToList();
        }
    }

    public IReadOnlyList<CommandView> Results
    {
        get => _results;
        private set { if (Set(ref _results, value)) Raise(nameof(HasNoResults)); }
    }

    /// <summary>
    /// "No results" shows only when something was typed, so an empty box does not show the message.
    /// </summary>
    public bool HasNoResults => CommandCatalog.Normalize(_searchText).Length > 0 && _results.Count == 0;

    /// <summary>Runs whatever a ribbon button or a search hit points at: special pages for signing out,
    /// help and the reports hub, a document for everything else. The page's role is checked again here
    /// because this is the one road in.</summary>
    public void Execute(AppCommand command)
    {
        // The checks run in order: no page means nothing to do; the role check comes next; and the
        // developer page also needs the unlock. Only then are the special pages handled.
        if (command.Page is null) return;
        if (!Allows(command.Page)) return;
        if (command.Page == DeveloperPage && !_shell.Developer.IsUnlocked) return;
        if (command.Page == "signout") { _shell.SignOut(); return; }
        if (command.Page == "help") { _shell.OpenHelp?.Invoke(); return; }
        // "reports" opens the hub at its base. "reports:x" opens it on section "x":
        // "reports:sales" passes "sales".
        if (command.Page.StartsWith("reports:", StringComparison.Ordinal) || command.Page == "reports")
        {
            OpenReports(command.Page.Length > "reports".Length ? command.Page[("reports".Length + 1)..] : null);
            return;
        }
        // There is one tab per exact page key. "sale" and "sale:12" are separate tabs. Reopening
        // an existing key refreshes a page that reloads itself in place, keeping its filters, and
        // replaces any other page's content with a fresh build.
        var existing = Documents.FirstOrDefault(d => d.Page == command.Page);
        if (existing is not null)
        {
            if (existing.Content is IRefreshable refreshable) refreshable.Reload();
            else existing.Content = WithAdds(command.Page, Build(command.Page));
            ActiveDocument = existing;
        }
        else
        {
            var doc = new DocumentTab(command.Page, command.Title, $"Icon.{command.Icon}",
                WithAdds(command.Page, Build(command.Page)), canClose: true, CloseDocument);
            Documents.Add(doc);
            ActiveDocument = doc;
        }
    }

    /// <summary>The hub at its base, or one card's page inside it; if it is already open, this is how
    /// an operator asked for a specific report gets there too.</summary>
    private void OpenReports(string? section)
    {
        // The hub is reused rather than rebuilt. Only its section changes, so an open hub keeps
        // its state.
        var existing = Documents.FirstOrDefault(d => d.Page == "reports");
        if (existing is not null)
        {
            if (existing.Content is ReportsCenterViewModel hub) hub.Section = section;
            ActiveDocument = existing; return;
        }
        var doc = new DocumentTab("reports", Texts.Get("Cmd.ReportsCenter"), "Icon.Statements",
            new ReportsCenterViewModel(_shell.Options, p => Allows(p), Open, section), canClose: true, CloseDocument);
        Documents.Add(doc);
        ActiveDocument = doc;
    }

    /// <summary>The About page's hidden entrance — the command exists only for its page, so the
    /// ribbon stays as it is.</summary>
    public void OpenDeveloperTools() => Execute(new AppCommand("DeveloperTools", "Settings", true, DeveloperPage));

    /// <summary>The developer page's way out: closing its tab locks the developer tools again.</summary>
    private void CloseDeveloperTools()
    {
        var doc = Documents.FirstOrDefault(d => d.Page == DeveloperPage);
        if (doc is not null) CloseDocument(doc);
    }

    public DialogViewModel? Dialog
    {
        get => _dialog;
        private set { if (Set(ref _dialog, value)) Raise(nameof(HasDialog)); }
    }

    public bool HasDialog => _dialog is not null;

    /// <summary>Quick-entry commands per register page, shown beside its post command: a clerk paging
    /// through invoices needs a new one beneath the one showing, not a ribbon trip away. Only access to
    /// the command's form page gates the button, never its own page's.</summary>
    private static readonly IReadOnlyDictionary<string, (string Command, string Page)[]> AddsOn =
        new Dictionary<string, (string, string)[]>
        {
            // Keys are register page keys and values are (command id, form page). The command id
            // picks both the button label "Add.x" and the dialog title "Cmd.x".
            ["journal"] = [("JournalVoucher", "jv")],
            ["invoices"] = [("SalesInvoice", "sale")],
            ["purchases"] = [("PurchaseInvoice", "purchase")],
            ["quotes"] = [("Quotation", "quote")],
            ["vouchers"] = [("ReceiptVoucher", "voucher:Receipt"), ("PaymentVoucher", "voucher:Payment")],
            ["expenses"] = [("ExpenseInvoice", "expense")],
            ["accounts"] = [("AccountCard", "accountcard")],
        };

    /// <summary>The screens rebuilt whole when the data changes; the rest reload themselves.</summary>
    private static readonly HashSet<string> LivePages = new(StringComparer.Ordinal)
    { "accounts", "journal", "invoices", "purchases", "quotes", "expenses", "vouchers", "stockbalances", "consignstock", "balances", "aging", "titleprofit", "final", "periods" };

    private object WithAdds(string page, object content)
    {
        if (content is PageViewModel head && AddsOn.TryGetValue(page, out var adds))
            head.AddActions = adds.Where(a => Allows(a.Page))
                .Select(a => new AddAction(Texts.Get("Add." + a.Command), new RelayCommand(() => OpenDialog(a.Command, a.Page, page)))).ToList();
        return content;
    }

    public void OpenDialog(string commandId, string formPage, string ownerPage)
    {
        if (!Allows(formPage)) return;
        // Pages that are not PageViewModel cannot sit in a dialog and are silently ignored.
        if (Build(formPage) is not PageViewModel form) return;
        // The owner is recorded before the dialog appears. A DataChanged during editing then skips
        // rebuilding that page.
        _dialogOwner = ownerPage;
        Dialog = new DialogViewModel(Texts.Get("Cmd." + commandId), form, () =>
        {
            // The dialog is cleared first, then the owner page is rebuilt, so a new record shows
            // in the register the user returns to.
            Dialog = null;
            _dialogOwner = null;
            var doc = Documents.FirstOrDefault(d => d.Page == ownerPage);
            if (doc is not null) doc.Content = WithAdds(ownerPage, Build(ownerPage));
        }, formPage == "accountcard" ? "Dialog.SaveCardAndClose" : "Dialog.SaveAndClose");
    }
    public void Open(string commandId) => Execute(Command(commandId));

    public void OpenEntry(long number)
    {
        // The owner is read now because the active tab can change while the entry dialog is open.
        var owner = ActiveDocument?.Page;
        var edit = new EntryEditViewModel(_session, number) { Closed = () => CloseEntry(owner), OpenPage = page =>
        {
            // The entry dialog closes before navigating, so the next page does not open behind a
            // dialog.
            CloseEntry(owner);
            // Permission and lookup use the base key, while the full page goes to Open. "sale:12"
            // is checked as "sale" but opens invoice 12.
            var basePage = page.Split(':')[0];
            var command = _allCommands.FirstOrDefault(c => c.Command.Page == basePage);
            if (command is not null && Allows(basePage)) Open(command.Command.Id, page);
        } };
        _dialogOwner = owner;
        Dialog = new DialogViewModel(edit.Title, edit, () => CloseEntry(owner), "Dialog.SaveAndClose");
    }

    private void CloseEntry(string? owner)
    {
        Dialog = null;
        _dialogOwner = null;
        // The pending count is refreshed because editing an entry can add or settle checker
        // requests.
        RefreshPending();
        if (owner is not null)
        {
            var doc = Documents.FirstOrDefault(d => d.Page == owner);
            // A home owner is rebuilt through NewHome, because Build has no "home" case and would
            // throw.
            if (doc is not null) doc.Content = owner == "home" ? NewHome() : WithAdds(owner, Build(owner));
        }
    }

    public void OpenAccount(string code)
    {
        if (!Allows("accountcard")) return;
        // With no active page the account dialog treats the accounts tree as its owner.
        var owner = ActiveDocument?.Page ?? "accounts";
        _dialogOwner = owner;
        var card = new AccountCardViewModel(_session).Open(code);
        Dialog = new DialogViewModel(card.FormTitle, card, () =>
        {
            Dialog = null;
            _dialogOwner = null;
            var doc = Documents.FirstOrDefault(d => d.Page == owner);
            if (doc is not null) doc.Content = WithAdds(owner, Build(owner));
        }, "Dialog.SaveCardAndClose");
    }

    /// <summary>The tree's arrows and its Order button came back asking for a view rebuild — only the
    /// tree needs redoing, with the message it was given.</summary>
    private void Rearranged(string info)
    {
        if (Documents.FirstOrDefault(d => d.Page == "accounts") is not { } doc) return;
        // The new tree is wired to this same method, so the arrows keep working after each
        // rearrange. Nothing happens if the accounts tab is closed.
        var tree = new AccountsViewModel(_session) { Arranged = Rearranged, OpenAccount = OpenAccount };
        tree.Tell(info);
        doc.Content = WithAdds("accounts", tree);
    }

    /// <summary>A credit note opened from the register arrives with that invoice asked for; if it is
    /// not among the choices, the page keeps the one it opened on.</summary>
    private PageViewModel ReturnOf(string invoiceId)
    {
        var page = new SalesReturnViewModel(_session);
        // An unknown invoice id keeps the default the page chose, and opening still succeeds.
        page.Invoice = page.Invoices.FirstOrDefault(c => c.Value == invoiceId) ?? page.Invoice;
        return page;
    }

    /// <summary>Waiting checker requests, as the bell talks about them; the tab keeps its name.</summary>
    public int PendingRequests
    {
        get => _pendingRequests;
        private set { if (Set(ref _pendingRequests, value)) { Raise(nameof(HasPendingRequests)); Raise(nameof(PendingRequestsText)); } }
    }

    /// <summary>
    /// The bell shows only for a positive count.
    /// </summary>
    public bool HasPendingRequests => _pendingRequests > 0;
    public string PendingRequestsText => Texts.Format("Bell.EntryRequests", _pendingRequests);

    /// <summary>Recounted after each change rather than watched on the queue itself; only an
    /// administrator is shown a count, and not in the warehouse face, whose catalog has no requests page.</summary>
    public void RefreshPending() =>
        PendingRequests = User.IsAdmin && !IsWarehouse ? _session.Kernel.EntryRequests.Pending.Count : 0;

    public RelayCommand OpenRequests => _openRequests ??= new RelayCommand(() => Open("EntryRequests"));

    /// <summary>
    /// First throws for an id not in the catalog or the extra reports. In the warehouse face the
    /// extra reports are absent, so their ids throw there.
    /// </summary>
    private AppCommand Command(string commandId) =>
        _allCommands.First(c => c.Command.Id == commandId).Command;

    /// <summary>
    /// Only the page is replaced; title, icon and the rest come from the catalog command.
    /// </summary>
    public void Open(string commandId, string page) => Execute(Command(commandId) with { Page = page });

    /// <summary>Every screen the ribbon names.</summary>
    private object Build(string page) => page switch
    {
        "accounts" => new AccountsViewModel(_session) { Arranged = Rearranged, OpenAccount = OpenAccount },
        "ledger" => new LedgerViewModel(_session) { OpenEntry = OpenEntry },
        "journal" => new JournalViewModel(_session) { OpenEntry = OpenEntry },
        "entryrequests" => new EntryRequestsViewModel(_session) { Changed = RefreshPending },
        "trial" => new TrialBalanceViewModel(_session),
        "backup" => new BackupViewModel(_shell),
        "accountcard" => new AccountCardViewModel(_session),
        "items" => new ItemCardViewModel(_session) { Shell = _shell },
        "covers" => new CoversViewModel(_session, _shell),
        "phonepair" => PhonePairViewModel.For(_shell, User),
        "contract" => new ContractCardViewModel(_session),
        "jv" => new JournalVoucherViewModel(_session),
        "opening" => new OpeningEntryViewModel(_session),
        "openingstock" => new OpeningStockViewModel(_session, _shell.Options.Current.ExportFolder),
        "updates" => new UpdatesViewModel(_shell.Updates, _shell.LaunchInstaller, User.IsAdmin),
        "about" => new AboutViewModel(_shell, _session, User, OpenDeveloperTools),
        DeveloperPage => new DeveloperToolsViewModel(_shell, _session, CloseDeveloperTools),
        "users" => new UsersViewModel(_session),
        "periods" => new PeriodsViewModel(_session),
        "sale" => new SalesInvoiceViewModel(_session, null),
        "quote" => new QuotationViewModel(_session),
        "purchase" => new PurchaseInvoiceViewModel(_session),
        "purchaseorder" => new PurchaseOrderViewModel(_session),
        "purchasereturn" => new PurchaseReturnViewModel(_session),
        "purchases" => new PurchaseRegisterViewModel(_session),
        "final" => new FinalAccountsViewModel(_session),
        "expense" => new ExpenseInvoiceViewModel(_session),
        "expenses" => new ExpenseRegisterViewModel(_session),
        "aging" => new AgingViewModel(_session),
        "bankmatch" => new BankReconciliationViewModel(_session),
        "company" => new CompanyInfoViewModel(_session),
        "import" => new ImportViewModel(_session),
        "warehouses" => new LocationCardViewModel(_session),
        "posdevices" => new PosDeviceCardViewModel(_session),
        "possettings" => new PosSettingsViewModel(_session),
        "posshifts" => new PosShiftsViewModel(_session),
        "transfer" => new StockTransferViewModel(_session, WarehouseScope),
        "itemmoves" => new ItemMovementViewModel(_session, WarehouseScope),
        "stockbalances" => new StockBalancesViewModel(_session),
        "stockvaluation" => new StockValuationViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "slowbooks" => new SlowBooksViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "lowstock" => new LowStockViewModel(_session, WarehouseScope) { ExportFolder = _shell.Options.Current.ExportFolder },
        "stockadjustments" => new StockAdjustmentsViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "transferregister" => new TransferRegisterViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "editionregister" => new EditionRegisterViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "openprintorders" => new OpenPrintOrdersViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "distributorsales" => new DistributorSalesViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "idledistributors" => new IdleDistributorsViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "dailysummary" => new DailySummaryViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "salesbycustomer" => new SalesByCustomerViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "salesbymonth" => new SalesByMonthViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "toptitles" => new TopTitlesViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "salesreturns" => new SalesReturnsViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "discountsgiven" => new DiscountsGivenViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "purchasesbysupplier" => new PurchasesBySupplierViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "expensesbycategory" => new ExpensesByCategoryViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "printerinvoices" => new PrinterInvoicesViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "customerbalances" => new CustomerBalancesViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "supplierbalances" => new SupplierBalancesViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "idlecustomers" => new IdleCustomersViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "authordues" => new AuthorDuesViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "authoradvances" => new AuthorAdvancesViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "contractregister" => new ContractRegisterViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "treasurymovement" => new TreasuryMovementViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "receiptspayments" => new ReceiptsPaymentsViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "periodcomparison" => new PeriodComparisonViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "quotes" => new QuotationRegisterViewModel(_session, id => Open("SalesInvoice", "sale:" + id)),
        "useractivity" => new UserActivityViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "cashflow" => new CashFlowViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "vatsummary" => new VatSummaryViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "expectedcash" => new ExpectedCashViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "service" => new ServiceInvoiceViewModel(_session),
        "receive" => new ReceiveEditionViewModel(_session),
        "printorder" => new PrintOrderViewModel(_session),
        "printerinvoice" => new PrinterInvoiceViewModel(_session),
        "editioncost" => new EditionCostViewModel(_session),
        "titleprofit" => new TitleProfitViewModel(_session),
        "consign" => new ConsignmentDeliveryViewModel(_session),
        "consignsale" => new ConsignmentSaleViewModel(_session),
        "consignreturn" => new ConsignmentReturnViewModel(_session),
        "consignstock" => new ConsignmentStockViewModel(_session),
        "salesreturn" => new SalesReturnViewModel(_session),
        "writeoff" => new WriteOffViewModel(_session),
        "royalty" => new RoyaltyAccrualViewModel(_session),
        "advance" => new AuthorAdvanceViewModel(_session),
        "invoices" => new InvoiceRegisterViewModel(_session),
        "salesbytitle" => new SalesByItemViewModel(_session),
        "vouchers" => new VoucherRegisterViewModel(_session) { OpenEntry = OpenEntry },
        "patterns" => new NumberingPatternsViewModel(_session),
        "printsetup" => new PrintSetupViewModel(_session),
        "export" => new ExportViewModel(_session, _shell.Options.Current.ExportFolder),
        "balances" => new AccountBalancesViewModel(_session),
        "reports" => new ReportsCenterViewModel(_shell.Options, p => Allows(p), Open),
        "options" => new OptionsViewModel(_shell),
        "budget" => new BudgetViewModel(_session),
        "stocktake" => new StocktakeViewModel(_session, false, null, false),
        "whstocktake" => new StocktakeViewModel(_session, true, WarehouseScope, false),
        "whbalances" => new WhBalancesViewModel(_session, "", WarehouseScope) { ExportFolder = _shell.Options.Current.ExportFolder },
        "whtransfers" => new WhTransfersViewModel(_session, WarehouseScope) { ExportFolder = _shell.Options.Current.ExportFolder },
        "whbins" => new WhBinsViewModel(_session, WarehouseScope),
        "whcartons" => new WhCartonsViewModel(_session),
        "whlabels" => new WhLabelsViewModel(_session, WarehouseScope),
        "whreceipts" => new WhPendingReceiptsViewModel(_session)
        {
            OpenCount = id => Open("WhReceiveCount", "whreceivecount:" + id),
        },
        "whreceivecount" => new WhReceiveCountViewModel(_session, WarehouseScope),
        "whreceiptlog" => new WhReceiptLogViewModel(_session, WarehouseScope) { ExportFolder = _shell.Options.Current.ExportFolder },
        "whreceiptdiffs" => new WhReceiptDiffsViewModel(_session, WarehouseScope) { ExportFolder = _shell.Options.Current.ExportFolder },
        "receiptcounts" => new ReceiptCountsViewModel(_session)
        {
            OpenPosting = (id, print) => Open(print ? "ReceiveEdition" : "PurchaseInvoice", (print ? "receive:" : "purchase:") + id),
        },
        "whfair" => new WhFairViewModel(_session, WarehouseScope),
        "whfairmatch" => new WhFairMatchViewModel(_session) { ExportFolder = _shell.Options.Current.ExportFolder },
        "whcyclecount" => new StocktakeViewModel(_session, true, WarehouseScope, cycle: true),
        "whwriteoff" => new WhWriteOffRequestViewModel(_session, WarehouseScope),
        "whcountlog" => new WhCountLogViewModel(_session, WarehouseScope) { ExportFolder = _shell.Options.Current.ExportFolder },
        "writeoffrequests" => new WriteOffRequestsViewModel(_session),
        "whreceivetransfer" => new WhReceiveTransferViewModel(_session, WarehouseScope),
        "whintransit" => new WhInTransitViewModel(_session, WarehouseScope) { ExportFolder = _shell.Options.Current.ExportFolder },
        "whreturns" => new WhPendingReturnsViewModel(_session, WarehouseScope)
        {
            OpenInspect = id => Open("WhInspect", "whinspect:" + id),
        },
        "whinspect" => new WhInspectViewModel(_session, WarehouseScope),
        "whreturnlog" => new WhReturnLogViewModel(_session, WarehouseScope) { ExportFolder = _shell.Options.Current.ExportFolder },
        "whissues" => new WhPendingIssuesViewModel(_session, WarehouseScope)
        {
            OpenPick = id => Open("WhPick", "whpick:" + id),
        },
        "whpick" => new WhPickViewModel(_session, WarehouseScope),
        "whissuenotes" => new WhIssueNotesViewModel(_session, WarehouseScope),
        "whissuelog" => new WhIssueLogViewModel(_session, WarehouseScope) { ExportFolder = _shell.Options.Current.ExportFolder },
        "whundelivered" => new WhUndeliveredViewModel(_session, WarehouseScope) { ExportFolder = _shell.Options.Current.ExportFolder },
        "statement" => new PartyStatementViewModel(_session, null) { OpenEntry = OpenEntry },
        _ when page.StartsWith("whinspect:", StringComparison.Ordinal)
                => new WhInspectViewModel(_session, WarehouseScope, page["whinspect:".Length..]),
        _ when page.StartsWith("whreceivecount:", StringComparison.Ordinal)
                => new WhReceiveCountViewModel(_session, WarehouseScope, page["whreceivecount:".Length..]),
        _ when page.StartsWith("receive:", StringComparison.Ordinal)
                => WithCount(new ReceiveEditionViewModel(_session), page["receive:".Length..]),
        _ when page.StartsWith("purchase:", StringComparison.Ordinal)
                => WithCount(new PurchaseInvoiceViewModel(_session), page["purchase:".Length..]),
        _ when page.StartsWith("whpick:", StringComparison.Ordinal)
                => new WhPickViewModel(_session, WarehouseScope, page["whpick:".Length..]),
        _ when page.StartsWith("sale:", StringComparison.Ordinal) => new SalesInvoiceViewModel(_session, page["sale:".Length..]),
        _ when page.StartsWith("statement:", StringComparison.Ordinal)
                => new PartyStatementViewModel(_session, Enum.Parse<PartyRoles>(page["statement:".Length..])) { OpenEntry = OpenEntry },
        _ when page.StartsWith("salesreturn:", StringComparison.Ordinal) => ReturnOf(page["salesreturn:".Length..]),
        _ when page.StartsWith("voucher:", StringComparison.Ordinal) => new CashVoucherViewModel(_session, Enum.Parse<VoucherKind>(page["voucher:".Length..])),
        _ when page.StartsWith("party:", StringComparison.Ordinal) => new PartyCardViewModel(_session, Enum.Parse<PartyRoles>(page["party:".Length..])),
        _ => throw new ArgumentOutOfRangeException(nameof(page), page, null),
    };

    private static PageViewModel WithCount(PageViewModel page, string countId)
    {
        // Only these two page types take a count. Any other page passes through unchanged.
        if (page is ReceiveEditionViewModel receive) receive.UseCount(countId);
        else if (page is PurchaseInvoiceViewModel purchase) purchase.UseCount(countId);
        return page;
    }

    private void CloseDocument(DocumentTab doc)
    {
        // The home tab refuses to close here, whatever the caller asks. Every other page and the
        // selection fallback below depend on that.
        if (!doc.CanClose) return;
        // Closing the developer tab locks the tools again, so reopening them needs another unlock
        // through the About page.
        if (doc.Page == DeveloperPage) _shell.Developer.Lock();
        // Timers stop with the page: a pairing left running on a closed page is work nobody asked for.
        if (doc.Content is PhonePairViewModel phone) phone.Stop();
        // The index has to be read before Remove, because afterwards the closed tab is no longer
        // in the list and IndexOf would return -1.
        var at = Documents.IndexOf(doc);
        Documents.Remove(doc);
        // Home is created with canClose false and always sits at index 0, so after a removal the
        // list is never empty. The tab to the left takes the stage: closing index 3 shows index 2,
        // and closing index 1 falls back to home at 0.
        if (ReferenceEquals(_active, doc)) ActiveDocument = Documents[Math.Max(0, at - 1)];
    }
}
