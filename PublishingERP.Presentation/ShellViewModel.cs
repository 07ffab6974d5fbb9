using System.Data.Common;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Persistence;

namespace PublishingERP.Presentation;

/// <summary>
/// الصدفة تعرض صفحة واحدة في كل مرة، فلا صفحات متراكمة ولا إرث مُسطّح مزيّف.
/// بدء التشغيل يبدأ من اختيار الطريقة ما لم تكن الطريقة مثبّتة في الضبط.
/// </summary>
public sealed class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Active database admin; it is replaced by Elevated once the app role works and by Reconnect,
    /// so read it through Admin rather than caching it.
    /// </summary>
    private DatabaseAdmin _admin;
    private readonly IClock _clock;
    private object? _current;
    /// <summary>
    /// Cancelled in LeaveCloud to stop the cloud client's Listen loop that CloudSignedIn started
    /// with its token.
    /// </summary>
    private CancellationTokenSource? _listening;
    /// <summary>
    /// Backing field for Licensing, whose setter moves the Changed subscription from the old
    /// instance to the new one.
    /// </summary>
    private LocalLicensing? _licensing;
    /// <summary>
    /// Token source of the background license-check loop; cancelled when the loop restarts and on
    /// SignOut.
    /// </summary>
    private CancellationTokenSource? _licenseLoop;

    /// <summary>
    /// Convenience overload that wraps a plain backup folder in MemoryOptions, so options live only
    /// in memory for this instance.
    /// </summary>
    public ShellViewModel(DatabaseAdmin admin, string database, IClock clock, string backupFolder)
        : this(admin, database, clock, new MemoryOptions(backupFolder))
    {
    }

    /// <summary>
    /// Compared against "warehouse" and "pos" by IsWarehouse and IsPos; any other value, including
    /// the default, behaves as the main face.
    /// </summary>
    public string Face { get; set; } = "main";
    public IPosStore PosStore { get; set; } = new MemoryPosStore();

    /// <summary>
    /// Runs callbacks inline by default; the host can swap it to marshal cloud and license
    /// notifications onto its UI thread.
    /// </summary>
    public Action<Action> Dispatch { get; set; } = action => action();

    /// <summary>
    /// Read once when StartLicenseChecks builds a loop, so a change only takes effect on the next
    /// sign-in.
    /// </summary>
    public TimeSpan LicenseCheckInterval { get; set; } = TimeSpan.FromHours(6);

    public ShellViewModel(DatabaseAdmin admin, string database, IClock clock, ILocalOptions options)
    {
        _admin = admin;
        Database = database;
        _clock = clock;
        Options = options;
        Developer = new DeveloperAccess(clock);
        // Applies the saved language before any page is built, so the first page already uses it.
        Texts.SetLanguage(options.Current.Language);
    }

    public bool IsRightToLeft => Texts.IsRightToLeft;

    /// <summary>يضبط اللغة وتتبعها الخصائص المعتمدة (اتجاه الواجهة) وعنوانها لتتجدد العناصر المرتبطة بها.</summary>
    public void ApplyLanguage(string language)
    {
        Texts.SetLanguage(language);
        // Compares against Texts.Language rather than the argument, so whatever value SetLanguage
        // settled on is what gets persisted, and options are rewritten only when it actually
        // changed.
        if (Options.Current.Language != Texts.Language)
        {
            Options.Save(Options.Current with { Language = Texts.Language });
        }

        // Direction and title are computed from Texts, so bindings must be told explicitly to
        // re-read them.
        Raise(nameof(IsRightToLeft));
        Raise(nameof(Title));
    }

    public string Database { get; private set; }
    public ILocalOptions Options { get; }
    public string BackupFolder => Options.Current.BackupFolder;
    public DatabaseAdmin Admin => _admin;

    public Func<ServerAddress, DatabaseAdmin>? AdminFor { get; set; }
    public Action<ServerAddress>? AppRoleSaved { get; set; }
    /// <summary>
    /// App-role handling needs both the factory that builds admins and the callback that persists a
    /// role; with either missing, StartLocal falls back to EnsureDatabase.
    /// </summary>
    private bool UsesAppRole => AdminFor != null && AppRoleSaved != null;

    internal DatabaseAdmin ServerAdmin(string user, string password)
    {
        // Without a factory there is no way to connect as another user, so the current admin is
        // returned unchecked.
        if (AdminFor is null)
        {
            return _admin;
        }

        if (string.IsNullOrWhiteSpace(user))
        {
            throw new DomainException(Texts.Get("ServerAdmin.Required"));
        }

        // Copies the current server address but logs into the "postgres" maintenance database with
        // the typed user; an empty password is sent as null.
        var candidate = AdminFor(_admin.Server with
        {
            User = user.Trim(),
            Password = string.IsNullOrEmpty(password) ? null : password,
            Database = "postgres",
        });
        bool isSuperuser;
        try
        {
            isSuperuser = candidate.IsSuperuser();
        }
        catch (DbException exception)
        {
            throw new DomainException(Texts.Format("ServerAdmin.Failed", exception.Message));
        }

        if (!isSuperuser)
        {
            throw new DomainException(Texts.Get("ServerAdmin.NotSuper"));
        }

        return candidate;
    }

    /// <summary>
    /// Requires AdminFor and AppRoleSaved to be set. Creates the database and app role through the
    /// superuser admin, then probes the database as that role; only a successful probe persists the
    /// role and switches _admin.
    /// </summary>
    internal void Elevated(DatabaseAdmin server)
    {
        server.EnsureDatabase(Database);
        var role = server.EnsureAppRole(Database);
        var admin = AdminFor!(role);
        try
        {
            admin.Exists(Database);
        }
        catch (DbException)
        {
            // A role that cannot reach the database is silently dropped and _admin stays the
            // superuser, so startup continues on the old connection.
            return;
        }

        AppRoleSaved!(role);
        _admin = admin;
    }

    internal void ContinueAsServerAdmin(string user, string password)
    {
        // Elevation must finish before StartLocal, because StartLocal checks _admin.IsAppRole and
        // ReadyForAppRole to decide its path.
        Elevated(ServerAdmin(user, password));
        StartLocal();
    }

    public IClock Clock => _clock;
    public DeveloperAccess Developer { get; }
    /// <summary>
    /// Falls back to the backup folder when the host gave no settings folder.
    /// </summary>
    public string ResetLogFolder => SettingsFolder ?? BackupFolder;

    /// <summary>
    /// Needs an unlocked developer gate and a local database. Takes a backup, drops the database,
    /// lets Start rebuild from setup, and returns the backup file path.
    /// </summary>
    internal string ResetCompany(string? serverUser = null, string? serverPassword = null)
    {
        if (!Developer.IsUnlocked)
        {
            throw new DomainException(Texts.Get("Dev.Wrong"));
        }

        if (IsCloud)
        {
            throw new DomainException(Texts.Get("Cloud.ServerOnly"));
        }

        var company = Session?.Kernel.CompanyName ?? Database;
        Directory.CreateDirectory(BackupFolder);
        // Invariant culture keeps the stamp in Western digits and fixed order whatever UI language
        // is active.
        var stamp = _clock.UtcNow.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var backup = Path.Combine(BackupFolder, $"before-reset-{Database}_{stamp}.backup");
        // An app-role admin is replaced by a superuser from ServerAdmin before anything is
        // touched, so blank or wrong credentials throw while the database is still intact.
        var server = _admin.IsAppRole ? ServerAdmin(serverUser!, serverPassword!) : _admin;
        // The backup is taken with the current admin and finishes before the drop; if it throws,
        // nothing has been dropped.
        _admin.Backup(Database, backup);
        // Cleared before the drop so no page keeps using a session on a database that no longer
        // exists.
        Session = null;
        server.Drop(Database);
        // When a separate superuser did the drop, the database and app role are recreated so the
        // app-role connection works again for Start.
        if (!ReferenceEquals(server, _admin))
        {
            Elevated(server);
        }

        ResetLog.Append(ResetLogFolder, _clock.UtcNow, company, backup);
        Developer.Lock();
        // With the company gone, ErpSession.Open is expected to return null and StartLocal lands
        // on SetupViewModel, where the backup path is shown.
        Start();
        if (Current is SetupViewModel setup)
        {
            setup.Notice(Texts.Format("Dev.Reset.Done", backup));
        }

        return backup;
    }

    public ErpSession? Session { get; private set; }

    public PrintService? Print { get; set; }
    public UpdateService? Updates { get; set; }

    public Version? ProgramVersion { get; set; }

    public DateOnly? ProgramBuildDate { get; set; }

    public string? SettingsFolder { get; set; }
    public Action<string>? LaunchInstaller { get; set; }

    /// <summary>الصفحة الجارية؛ تبديلها هو الطريقة الواحدة للتنقّل.</summary>
    public object? Current
    {
        get => _current;
        private set => Set(ref _current, value);
    }

    public bool IsWarehouse => Face == "warehouse";
    public bool IsPos => Face == "pos";
    /// <summary>
    /// Warehouse takes precedence over POS when picking the name key.
    /// </summary>
    private string AppName => Texts.Get(IsWarehouse ? "App.Name.Warehouse" : IsPos ? "App.Name.Pos" : "App.Name");
    public Action<PosPrintout>? PrintPosReceipt { get; set; }
    public Func<byte[], byte[]>? CoverImaging { get; set; }

    /// <summary>المحوّل الخارجي وحده في الاختبارات؛ وإلا فالمحوّل المعتمد.</summary>
    public Func<string, byte[], CoverUpload>? CoverUploadOverride { get; set; }

    /// <summary>
    /// Precedence: test override, then the cloud client, then local licensing; null when none
    /// applies.
    /// </summary>
    public Func<string, byte[], CoverUpload>? CoverUploader =>
        CoverUploadOverride ?? (Cloud is { } cloud
            ? cloud.UploadCover
            : Licensing is { } local ? local.UploadCover : null);

    /// <summary>
    /// Rejects users the current face does not admit, with a cashier message on POS and a
    /// storekeeper message otherwise.
    /// </summary>
    internal void EnsureAdmitted(UserAccount user)
    {
        if (!AppFaces.Admits(Face, user))
        {
            throw new DomainException(Texts.Get(IsPos ? "Pos.NotCashier" : "Wh.NotStorekeeper"));
        }
    }

    /// <summary>
    /// With a session the company name is joined to the app name; without one, only the warehouse
    /// and POS faces show their own name.
    /// </summary>
    public string Title => Session is { } s ? s.Kernel.CompanyName + " — " + AppName
        : IsWarehouse || IsPos ? AppName : Texts.Get("App.Title");

    public void ShowConnection(ConnectionViewModel page) => Current = page;
    public void ShowServerAdmin() => Current = new ServerAdminViewModel(this);

    /// <summary>
    /// Swaps the admin (for example after the connection page) and restarts from mode selection.
    /// </summary>
    public void Reconnect(DatabaseAdmin admin)
    {
        _admin = admin;
        Start();
    }

    // ─── السحابة: مفتاح التشغيل أولاً (بعده نفس صفحة الدخول) ───

    public Func<CloudClient>? CloudFactory { get; set; }

    public ILoginVault? LoginVault { get; set; }

    /// <summary>
    /// Separate saved-login scopes per local database and per cloud company keep credentials from
    /// leaking between them.
    /// </summary>
    internal string LocalLoginScope => "local:" + Database;
    internal string CloudLoginScope => "cloud:" + Options.Current.CloudCompany;

    /// <summary>عندما لا تعمل القاعدة المحلية يعالج الجهاز نفسه عوضاً عن تحطّم البدء؛ يُرجع التعامل مع الخطأ.</summary>
    public Func<Exception, bool>? LocalStartFailed { get; set; }

    /// <summary>
    /// POS always runs in cloud mode; the warehouse keeps its own mode setting apart from the main
    /// face. Null means no choice yet, so Start shows the mode choice.
    /// </summary>
    public string? Mode => IsPos ? "cloud" : IsWarehouse ? Options.Current.WarehouseMode : Options.Current.Mode;

    public bool IsCloud => Cloud != null;

    public CloudClient? Cloud { get; private set; }

    public Action<Uri>? CloudAddressChanged { get; set; }

    public Action? OpenHelp { get; set; }

    public async Task RefreshCloudAddressAsync()
    {
        if (Updates is not { } updates || CloudAddressChanged is not { } changed)
        {
            return;
        }

        // Captured before the await so the callback can be posted back to the calling context
        // after the check ran on the thread pool.
        var ui = SynchronizationContext.Current;
        try
        {
            // The update check runs off the calling thread; a null LatestCloud means there is no
            // new address and nothing changes.
            await Task.Run(() => updates.CheckAsync());
            if (updates.LatestCloud is not { } address)
            {
                return;
            }

            if (ui is null)
            {
                changed(address);
            }
            else
            {
                ui.Post(_ => changed(address), null);
            }
        }
        catch (Exception)
        {
            // تعذّر البحث (لا أنترنت): تبقى النسخة كما هي والعمل يُتابع بها حتى وصول الاستجابة.
        }
    }

    public void ChooseMode(string mode)
    {
        // Only "local" and "cloud" are accepted; anything else is a programming error, not a user
        // error.
        if (mode != "local" && mode != "cloud")
        {
            throw new ArgumentOutOfRangeException(nameof(mode));
        }

        if (mode == "cloud" && CloudFactory is null)
        {
            throw new DomainException(Texts.Get("Cloud.Unavailable"));
        }

        // The choice is saved before starting, so the next launch goes straight to this mode even
        // if startup fails.
        Options.Save(IsWarehouse ? Options.Current with { WarehouseMode = mode } : Options.Current with { Mode = mode });
        if (mode == "cloud")
        {
            Current = CloudEntry(null);
            return;
        }

        try
        {
            // A startup failure is swallowed only when LocalStartFailed exists and returns true; a
            // null handler or false rethrows it to the caller.
            StartLocal();
        }
        catch (Exception exception) when (LocalStartFailed?.Invoke(exception) == true)
        {
        }
    }

    /// <summary>من لديه مفتاح محفوظ يدخل بوجهه مباشرةً وإلا يُدوّن المفتاح عنده.</summary>
    private PageViewModel CloudEntry(string? info) => Options.Current.CloudActivation is null
        ? new CloudActivationViewModel(this, info)
        : new CloudLoginViewModel(this, info);

    /// <summary>
    /// Stores the activation and company, then moves straight to cloud login with a confirmation
    /// message.
    /// </summary>
    internal void Activated(string activation, string company, string name)
    {
        Options.Save(Options.Current with { CloudActivation = activation, CloudCompany = company, CloudCompanyName = name });
        Current = new CloudLoginViewModel(this, Texts.Format("Cloud.Activation.Done", name));
    }

    internal void ActivationRevoked()
    {
        if (IsCloud)
        {
            LeaveCloud();
        }

        // Clearing has to come before the save, because CloudLoginScope reads CloudCompany, which
        // the save sets to null.
        LoginVault?.Clear(CloudLoginScope);
        Options.Save(Options.Current with { CloudActivation = null, CloudCompany = null, CloudCompanyName = null });
        Current = new CloudActivationViewModel(this, null) { Notice = Texts.Get("Cloud.Activation.Revoked") };
    }

    public void ChangeCompany()
    {
        // Only a signed-in cloud administrator may switch companies; local mode is always refused.
        if (!IsCloud || Session?.CurrentUser?.IsAdmin != true)
        {
            throw new DomainException(Texts.Get("Cloud.ChangeCompany.AdminOnly"));
        }

        // Locks the developer gate, leaves the cloud, and clears stored logins before the
        // activation is dropped, as in ActivationRevoked.
        Developer.Lock();
        LeaveCloud();
        LoginVault?.Clear(CloudLoginScope);
        Options.Save(Options.Current with { CloudActivation = null, CloudCompany = null, CloudCompanyName = null });
        Current = new CloudActivationViewModel(this, null);
    }

    /// <summary>
    /// Adopts the client's session, hooks its events and starts listening with a fresh token;
    /// SignedIn needs Session set, so it runs last.
    /// </summary>
    internal void CloudSignedIn(CloudClient client)
    {
        Cloud = client;
        Session = client.Session;
        Session.Print = Print;
        Session.KernelReplaced += OnKernelReplaced;
        client.ConnectionChanged += OnConnectionChanged;
        _listening = new CancellationTokenSource();
        client.Listen(Dispatch, _listening.Token);
        Raise(nameof(Title));
        SignedIn(client.User);
    }

    /// <summary>
    /// Forwards kernel replacement to whichever of the two page kinds is current; other pages
    /// ignore it.
    /// </summary>
    private void OnKernelReplaced(object? sender, EventArgs e)
    {
        (Current as WorkspaceViewModel)?.DataChanged();
        (Current as PosTerminalViewModel)?.DataChanged();
    }

    private void OnConnectionChanged(bool online)
    {
        (Current as WorkspaceViewModel)?.ConnectionChanged(online);
        (Current as PosTerminalViewModel)?.ConnectionChanged(online);
    }

    /// <summary>
    /// Unsubscribes before SignOut so the departing client cannot call into the shell; Session is
    /// still set here so its handler can be removed.
    /// </summary>
    private void LeaveCloud()
    {
        _listening?.Cancel();
        _listening = null;
        if (Cloud is { } client)
        {
            client.ConnectionChanged -= OnConnectionChanged;
            if (Session != null)
            {
                Session.KernelReplaced -= OnKernelReplaced;
            }

            client.SignOut();
        }

        Cloud = null;
        Session = null;
        Raise(nameof(Title));
    }

    /// <summary>
    /// Order: no mode means the choice page; cloud needs a factory, otherwise it falls through to
    /// local startup.
    /// </summary>
    public void Start()
    {
        if (Mode is null)
        {
            Current = new ModeChoiceViewModel(this);
            return;
        }

        if (Mode == "cloud" && CloudFactory != null)
        {
            Current = CloudEntry(null);
            return;
        }

        StartLocal();
    }

    public Action? LocalStarted { get; set; }

    public void ShowModeChoice() => Current = new ModeChoiceViewModel(this);

    /// <summary>
    /// Three paths: an app-role admin opens the store only if the role is ready, otherwise the
    /// server-admin page asks for credentials; a superuser elevates first; anyone else creates or
    /// opens the database directly.
    /// </summary>
    private void StartLocal()
    {
        PostgresStore store;
        if (UsesAppRole && _admin.IsAppRole)
        {
            if (!_admin.ReadyForAppRole(Database))
            {
                Current = new ServerAdminViewModel(this);
                return;
            }

            store = _admin.StoreFor(Database);
        }
        else if (UsesAppRole && _admin.IsSuperuser())
        {
            Elevated(_admin);
            store = _admin.StoreFor(Database);
        }
        else
        {
            store = _admin.EnsureDatabase(Database);
        }

        // Called after the store is ready but before the session opens.
        LocalStarted?.Invoke();
        // Open returns null when the database has no company yet, which leads to the setup page
        // below.
        Session = ErpSession.Open(store, _clock);
        if (Session is not null)
        {
            Session.Print = Print;
            Licensing?.Opened();
            Licensed(Session);
        }

        Raise(nameof(Title));
        // Title is raised before the page switch so the new page appears with the right header.
        Current = Session is null ? new SetupViewModel(this, store) : LocalEntry(null);
    }

    internal void CompanyCreated(PostgresStore store)
    {
        // The company was just written, so failing to read it back is an error instead of a return
        // to setup.
        Session = ErpSession.Open(store, _clock)
            ?? throw new DomainException("أُنشئت الشركة ولم تُقرأ من القاعدة.");
        Session.Print = Print;
        Licensing?.NewCompany();
        Licensed(Session);
        Raise(nameof(Title));
        Current = LocalEntry(Texts.Get("Setup.Done"));
    }

    // ─── التفعيل المحلّي ───

    public LocalLicensing? Licensing
    {
        get => _licensing;
        set
        {
            if (_licensing != null)
            {
                _licensing.Changed -= OnLicenseChanged;
            }

            _licensing = value;
            if (value != null)
            {
                value.Changed += OnLicenseChanged;
            }
        }
    }

    /// <summary>
    /// Marshalled through Dispatch; only a workspace page reacts to license changes.
    /// </summary>
    private void OnLicenseChanged() => Dispatch(() =>
    {
        (Current as WorkspaceViewModel)?.LicenseChanged();
    });

    private void Licensed(ErpSession session)
    {
        // Only an ungated LocalCommandGateway is wrapped, so sessions with any other gateway kind
        // are left as they are.
        if (Licensing is { } local && session.Gateway is LocalCommandGateway open)
        {
            session.Gateway = local.Gate(open);
        }
    }

    private PageViewModel LocalEntry(string? info)
    {
        // A warehouse without its license shows activation; an activated but warehouse-less
        // license also gets the refusal text.
        if (WarehouseBlocked)
        {
            return new LocalActivationViewModel(this, info, null,
                Licensing!.View.IsActivated ? WarehouseLicense.Refusal(0) : null);
        }

        return Licensing?.View.Condition == LicenseCondition.Unlicensed
            ? new LocalActivationViewModel(this, info, null, null)
            : new LoginViewModel(this, info);
    }

    /// <summary>
    /// True only on the warehouse face, in local mode, with licensing present and no warehouse
    /// license.
    /// </summary>
    internal bool WarehouseBlocked => IsWarehouse && !IsCloud && Licensing is { } local && !local.WarehouseLicensed;

    public void OpenActivation(string? notice)
    {
        if (IsCloud || Licensing == null)
        {
            return;
        }

        // The current workspace, if any, is passed on so activation can return to it instead of to
        // login.
        Current = new LocalActivationViewModel(this, null, Current as WorkspaceViewModel, notice);
    }

    internal void LocalActivated(WorkspaceViewModel? returnTo)
    {
        if (returnTo is not null)
        {
            Current = returnTo;
            returnTo.LicenseChanged();
            return;
        }

        Current = WarehouseBlocked
            ? new LocalActivationViewModel(this, null, null, WarehouseLicense.Refusal(0))
            : new LoginViewModel(this, Texts.Get("License.Done"));
    }

    /// <summary>
    /// A blocked warehouse without a workspace to return to stays on the activation page.
    /// </summary>
    internal void LeaveActivation(WorkspaceViewModel? returnTo)
    {
        if (returnTo is null && WarehouseBlocked)
        {
            return;
        }

        Current = (object?)returnTo ?? new LoginViewModel(this, null);
    }

    private void StartLicenseChecks()
    {
        // Cancels any previous loop so repeated sign-ins do not stack checkers; cloud mode runs
        // none.
        _licenseLoop?.Cancel();
        if (Licensing is not { } licensing || IsCloud)
        {
            return;
        }

        // The loop and interval are captured in locals so later changes to the fields do not reach
        // this running loop.
        var loop = _licenseLoop = new CancellationTokenSource();
        var interval = LicenseCheckInterval;
        _ = Task.Run(async () =>
        {
            while (!loop.IsCancellationRequested)
            {
                // Checks first, then waits, so a check runs right at sign-in.
                try { licensing.CheckSilently(); } catch (Exception) { }   // الخطأ لا يُوقف الدورة: الأنترنت ينقطع وتعود فتنجح
                try { await Task.Delay(interval, loop.Token); } catch (OperationCanceledException) { break; }
            }
        });
    }

    internal void SignedIn(UserAccount user)
    {
        // The user and permission guard are set before the page is built, so the page starts with
        // the right rights.
        Session!.CurrentUser = user;
        Session.Audit.Guard = new Application.PermissionGuard(user);
        ApplyLanguage(user.Language);
        // POS gets the till page, every other face the workspace.
        Current = IsPos ? Till(user) : new WorkspaceViewModel(this, Session, user);
        StartLicenseChecks();
    }

    /// <summary>
    /// Builds the till wired to shell callbacks; the version shows major.minor.build, and a
    /// language change saves via cloud or locally before Relaunch.
    /// </summary>
    private PosTerminalViewModel Till(UserAccount user)
    {
        return new PosTerminalViewModel(Session!, user, PosStore)
        {
            PrintReceipt = PrintPosReceipt,
            SignOutAction = SignOut,
            Updates = new UpdatesViewModel(Updates, LaunchInstaller, pos: true),
            VersionText = ProgramVersion is { } version
                ? Texts.Format("Pos.Bar.Version", Display.Isolate($"{version.Major}.{version.Minor}.{version.Build}"))
                : "",
            ChangeLanguage = language =>
                Relaunch(Cloud is { } cloud ? cloud.SetOwnLanguage(language)
                    : UserPreferences.SetOwnLanguage(Session!.Users, _clock, Session.CurrentUser!, language)),
        };
    }

    public void Relaunch(UserAccount user)
    {
        // Current passes through null so the old page is dropped before the new one is built under
        // the new language, then reopens on settings.
        Session!.CurrentUser = user;
        ApplyLanguage(user.Language);
        Current = null;
        if (IsPos)
        {
            var till = Till(user);
            till.ShowSettings.Execute(null);
            Current = till;
            return;
        }

        var workspace = new WorkspaceViewModel(this, Session, user);
        Current = workspace;
        workspace.Open("Options");
    }

    /// <summary>
    /// Locks the developer gate and stops license checks; cloud mode returns to cloud entry, local
    /// mode signs out and shows login.
    /// </summary>
    internal void SignOut()
    {
        Developer.Lock();
        _licenseLoop?.Cancel();
        if (IsCloud)
        {
            LeaveCloud();
            Current = CloudEntry(null);
            return;
        }

        Session?.SignIn.SignOut();
        Current = new LoginViewModel(this, null);
    }
}

/// <summary>
/// Setup form for the first company; DoCreate validates every field in turn and hands the new
/// company to the shell.
/// </summary>
public sealed class SetupViewModel : PageViewModel
{
    private readonly ShellViewModel _shell;
    private readonly PostgresStore _store;
    private bool _capitalize;
    private bool _expense;
    private CountryOption? _country;
    private CurrencyOption? _currency;
    /// <summary>
    /// Used by ResetCompany to show where the pre-reset backup went.
    /// </summary>
    internal void Notice(string text) => Info = text;

    public string CompanyName { get; set; } = "";
    public string AdminUserId { get; set; } = "";
    public string AdminDisplayName { get; set; } = "";
    public string Password { get; set; } = "";
    public string PasswordConfirm { get; set; } = "";
    public SetupViewModel(ShellViewModel shell, PostgresStore store)
    {
        _shell = shell;
        _store = store;
        Countries = CountryPacks.All.Select(c => new CountryOption(c)).ToList();
        Currencies = CountryPacks.Currencies.Select(c => new CurrencyOption(c)).ToList();
        // Defaults the fiscal year to the clock's current UTC year in Western digits.
        FiscalYear = shell.Clock.UtcNow.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Create = new RelayCommand(DoCreate);
    }

    public IReadOnlyList<CountryOption> Countries { get; }
    public IReadOnlyList<CurrencyOption> Currencies { get; }
    public CountryOption? Country
    {
        get => _country;
        set
        {
            // Only a real change to a non-null country suggests its currency; the user can still
            // override it afterwards.
            if (!Set(ref _country, value) || value is null)
            {
                return;
            }

            // First throws if the pack's currency is missing from the currency list.
            Currency = Currencies.First(c => c.Currency == value.Pack.Currency);
        }
    }

    public CurrencyOption? Currency
    {
        get => _currency;
        set => Set(ref _currency, value);
    }

    /// <summary>
    /// Single throws when the code is absent or appears twice.
    /// </summary>
    public void SelectCountry(string code) => Country = Countries.Single(c => c.Code == code);
    public string FiscalYear { get; set; }

    private string _vatPercent = "";
    public string VatPercent
    {
        get => _vatPercent;
        set => Set(ref _vatPercent, value ?? "");
    }

    /// <summary>
    /// Capitalize and Expense are exclusive: turning one on turns the other off, while turning one
    /// off leaves both false, which DoCreate rejects.
    /// </summary>
    public bool Capitalize
    {
        get => _capitalize;
        set
        {
            if (Set(ref _capitalize, value) && value)
            {
                Expense = false;
            }
        }
    }

    public bool Expense
    {
        get => _expense;
        set
        {
            if (Set(ref _expense, value) && value)
            {
                Capitalize = false;
            }
        }
    }

    public RelayCommand Create { get; }

    private void DoCreate() => Attempt(() =>
    {
        PrePublicationCostPolicy? policy = Capitalize ? PrePublicationCostPolicy.Capitalize
            : Expense ? PrePublicationCostPolicy.ExpenseImmediately
            : null;
        if (policy is null)
        {
            throw new DomainException(Texts.Get("Setup.PolicyMissing"));
        }

        // دولة الشركة واللغة اختياران مستقلان: النظام إنكليزي والشركة مصرية مثلاً، والترجمة لا تغيّر شهادة الدولة.
        if (Country is not { } country)
        {
            throw new DomainException(Texts.Get("Setup.CountryMissing"));
        }

        // العملة تابعة للدولة بخيار يدوي (مصر: جنيه أم دولار الفروع وما شابه).
        if (Currency is not { } currency)
        {
            throw new DomainException(Texts.Get("Setup.CurrencyMissing"));
        }

        if (string.IsNullOrWhiteSpace(VatPercent))
        {
            throw new DomainException(Texts.Get("Setup.VatMissing"));
        }

        // Digits are normalized by Display.Western and parsed invariantly; 0 is allowed and 100 is
        // not. For example, "15" becomes 15 and is stored as VatRate 0.15.
        if (!decimal.TryParse(Display.Western(VatPercent), NumberStyles.Number, CultureInfo.InvariantCulture, out var vat)
            || vat < 0m || vat >= 100m)
        {
            throw new DomainException(Texts.Get("Setup.VatInvalid"));
        }

        // NumberStyles.None accepts digits only, without sign or spaces; the length check uses the
        // raw text, so "12345" fails.
        if (!int.TryParse(Display.Western(FiscalYear), NumberStyles.None, CultureInfo.InvariantCulture, out var year)
            || FiscalYear.Length != 4)
        {
            throw new DomainException(Texts.Get("Setup.YearInvalid"));
        }

        // Only equality is checked here.
        if (Password != PasswordConfirm)
        {
            throw new DomainException(Texts.Get("Setup.PasswordMismatch"));
        }

        // Company and branch codes are fixed; the admin id is trimmed and lower-cased so later
        // sign-ins match.
        var blueprint = CompanySetup.Build(new SetupRequest(
            "C01", CompanyName, "B01", country.Pack, currency.Currency, policy.Value,
            VatRate: vat / 100m, FiscalYear: year,
            (AdminUserId ?? "").Trim().ToLowerInvariant(), AdminDisplayName, Password), _shell.Clock.UtcNow);
        _store.CreateCompany(blueprint, new AuditContext(_shell.Clock));
        // The shell reopens the session from the store and moves on to login.
        _shell.CompanyCreated(_store);
    });
}

/// <summary>
/// Login page for local mode; it prefills saved credentials and admits only users the current face
/// allows.
/// </summary>
public sealed class LoginViewModel : PageViewModel
{
    private readonly ShellViewModel _shell;
    private readonly LoginMemory _memory;

    public string UserId { get; set; } = "";
    public string Password { get; set; } = "";

    public LoginViewModel(ShellViewModel shell, string? info)
    {
        _shell = shell;
        Info = info;
        Submit = new RelayCommand(DoSubmit);
        // Scoped to the local database, so saved credentials differ between databases.
        _memory = new LoginMemory(shell.LoginVault, shell.LocalLoginScope);
        if (_memory.Saved is { } saved)
        {
            (UserId, Password) = (saved.UserId, saved.Password);
        }
    }

    public bool CanRemember => _memory.Available;

    public bool Remember
    {
        get => _memory.Remember;
        set
        {
            _memory.Set(value);
            Raise(nameof(Remember));
        }
    }

    public string CompanyName => _shell.Session == null ? "" : CompanyText.Name(_shell.Session);
    public RelayCommand Submit { get; }

    public bool CanUseCloud => _shell.CloudFactory != null;
    /// <summary>
    /// A new command is created on each read; it switches to cloud mode via ChooseMode.
    /// </summary>
    public RelayCommand UseCloud => new(() => Attempt(() => _shell.ChooseMode("cloud")));
    private void DoSubmit() => Attempt(() =>
    {
        var user = _shell.Session!.SignIn.SignIn(UserId, Password);
        try
        {
            // A user the face refuses is signed out again before the error propagates, so no
            // half-open session remains.
            _shell.EnsureAdmitted(user);
        }
        catch (DomainException)
        {
            _shell.Session.SignIn.SignOut();
            throw;
        }

        // Credentials are remembered only after admission succeeds.
        _memory.SignedIn(UserId, Password);
        _shell.SignedIn(user);
    });
}
