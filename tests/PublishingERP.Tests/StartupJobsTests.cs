/*
 * Drives the desktop shell end to end against a PostgreSQL database reached over Npgsql and a
 * cloud server started for the test. The scenarios are first-run mode choice, migration and
 * company setup; recovery through the connection form when the saved login fails; creation of the
 * database and role by a superuser; read-only use without a licence; sign-in with a remembered
 * login; and a language switch. Each test builds the shell through Program, which wires its
 * callbacks, and starts it through Start, which routes a start failure to the connection form.
 * _saved records the connection the program would persist, and Dispose releases the per-test
 * resources.
 */
using Npgsql;
using PublishingERP.CloudService;
using PublishingERP.Domain;
using PublishingERP.Persistence;
using PublishingERP.Presentation;

namespace PublishingERP.Tests;

/// <summary>
/// Tests that make or re-key the application's role (one per server) or switch the interface language
/// (one per program) run alone, after the rest.
/// </summary>
[CollectionDefinition("AppRole", DisableParallelization = true)]
public sealed class AppRoleCollection;

/// <summary>
/// Start-up and the session, each run from the shell as the desktop program builds it: the database
/// administration over Npgsql with its role callbacks, the connection-form callback, a login vault and
/// the vendor's service (the stand-in) for the cloud entry and the licence server.
/// </summary>
[Collection("AppRole")]
public sealed class StartupJobsTests : IDisposable
{
    private readonly TestDatabase _db = new();
    private readonly SystemClock _clock = new();
    private readonly MemoryLoginVault _vault = new();
    /// <summary>
    /// Port 0 lets the operating system pick a free port, so the clients below take the real base
    /// address from _cloud.Address.
    /// </summary>
    private readonly CloudServer _cloud = CloudServer.Start(new CloudSettings { Address = "http://127.0.0.1:0" });

    /// <summary>The connection the program keeps in its settings (saved without its password).</summary>
    private ServerAddress? _saved;

    /// <summary>
    /// Texts holds one language for the whole program, and the language test switches it to
    /// English, so Arabic is restored here after every test.
    /// </summary>
    public void Dispose()
    {
        _cloud.Dispose();
        _db.Dispose();
        Texts.SetLanguage(Texts.Arabic);
    }

    /// <summary>
    /// All three local paths point at the temp folder. A null mode makes the start ask local or
    /// cloud, while "local" skips that choice and goes straight to the database.
    /// </summary>
    private static MemoryOptions Options(string? mode) => new(new LocalOptions(Path.GetTempPath(), Path.GetTempPath(),
        Path.GetTempPath(), false, Mode: mode));

    /// <summary>
    /// Every admin is built over Npgsql and given Npgsql's global pool reset as its ClearPools
    /// action.
    /// </summary>
    private static DatabaseAdmin Admin(ServerAddress server) =>
        new(cs => new NpgsqlConnection(cs), server, null) { ClearPools = NpgsqlConnection.ClearAllPools };

    /// <summary>The shell with what App.StartMain hands it, the connection form's callback included.</summary>
    private ShellViewModel Program(ServerAddress address, string database, ILocalOptions options, LocalLicensing? licensing = null)
    {
        // AppRoleSaved drops the password before recording, so _saved shows what would be kept.
        // AdminFor is the same Npgsql factory, so any admin the shell builds for another address
        // also talks to the test server.
        var shell = new ShellViewModel(Admin(address), database, _clock, options)
        {
            LoginVault = _vault,
            CloudFactory = () => new CloudClient(new HttpClient { BaseAddress = _cloud.Address }, _clock),
            Licensing = licensing,
            AdminFor = Admin,
            AppRoleSaved = app => _saved = app with { Password = null },
        };
        // The handler always returns true after showing the connection form. The form's callback
        // returns null when the entered address works and the error text when it does not.
        shell.LocalStartFailed = failure =>
        {
            shell.ShowConnection(new ConnectionViewModel(address, failure.Message, entered =>
            {
                try
                {
                    // Checking for the postgres database opens a connection with the entered
                    // login, so a wrong password throws here, before anything is saved or the
                    // shell reconnects.
                    var probe = Admin(entered);
                    probe.Exists("postgres");
                    _saved = entered with { Password = null };
                    shell.Reconnect(probe);
                    return null;
                }
                catch (Exception e) when (e is not DomainException)
                {
                    // This text becomes the form's Error and the form stays current. A
                    // DomainException does not match the filter, so it propagates out of the
                    // callback instead.
                    return e.Message;
                }
            }));
            return true;
        };
        return shell;
    }

    /// <summary>Starts as App does: a failure the shell hands to the connection form ends the start quietly.</summary>
    private static void Start(ShellViewModel shell)
    {
        // The filter calls LocalStartFailed, which shows the connection form and returns true, so
        // the exception is dropped and the start ends quietly. A false return would let it
        // propagate to the test.
        try { shell.Start(); }
        catch (Exception e) when (shell.LocalStartFailed!(e)) { }
    }

    [Fact]
    public void A_first_run_asks_local_or_cloud_and_the_local_start_migrates_a_new_database_and_sets_up_the_company()
    {
        // A new name with no schema, so the local start has to create and migrate it.
        var name = _db.NewName();
        var options = Options(null);
        var shell = Program(_db.Server, name, options);
        Start(shell);
        // With no saved mode, the first screen is the choice, and cloud is preselected.
        var choice = Assert.IsType<ModeChoiceViewModel>(shell.Current);
        Assert.True(choice.IsCloud);
        choice.IsLocal = true;
        choice.Continue.Execute(null);
        Assert.Equal("local", options.Current.Mode);
        // Matching the last available migration's version shows the whole chain ran once local was
        // chosen.
        Assert.Equal(SchemaMigrator.Available()[^1].Version, _db.Admin.SchemaVersion(name));

        var setup = Assert.IsType<SetupViewModel>(shell.Current);
        setup.CompanyName = "دار النخلة";
        setup.SelectCountry("SA");
        (setup.VatPercent, setup.FiscalYear, setup.Expense) = ("15", "2026", true);
        (setup.AdminUserId, setup.AdminDisplayName, setup.Password, setup.PasswordConfirm) = ("Admin", "المدير", Office.Password, "Admin#2026pas");
        // The confirmation differs from Office.Password, so Create is refused and no session is
        // opened.
        setup.Create.Execute(null);
        Assert.Equal(Texts.Get("Setup.PasswordMismatch"), setup.Error);
        Assert.Null(shell.Session);

        setup.PasswordConfirm = Office.Password;
        setup.Create.Execute(null);
        var login = Assert.IsType<LoginViewModel>(shell.Current);
        Assert.Equal(Texts.Get("Setup.Done"), login.Info);
        // The setup inputs come back as kernel values: the VAT text "15" becomes the rate 0.15,
        // country SA gives base currency SAR, and the expense flag maps to ExpenseImmediately.
        var k = shell.Session!.Kernel;
        Assert.Equal(("دار النخلة", "SA", "SAR", 0.15m, PrePublicationCostPolicy.ExpenseImmediately),
            (k.CompanyName, k.CountryCode, k.BaseCurrency.Code, k.Policy.DefaultVatRate, k.Policy.PrePublicationCost));
        // The fiscal-year text yields twelve periods in that year.
        Assert.Equal(12, k.Calendar.Periods.Count(p => p.Year == 2026));
        // Even on a first run, the shell ends up working as the restricted app role.
        Assert.True(shell.Admin.IsAppRole);
        Office.SignIn(shell);

        // A database a newer program has moved on is refused at the next start (App says Update.SchemaTooNew).
        using (var c = new NpgsqlConnection(_db.Server.ConnectionString(name)))
        {
            c.Open();
            // Recording a version that the program has no migration for makes the next start throw
            // rather than run against that schema.
            new NpgsqlCommand("insert into schema_migrations (version, name) values (999, 'later')", c).ExecuteNonQuery();
        }
        Assert.Throws<SchemaTooNewException>(() => Program(_db.Server, name, options).Start());

        // A fresh Options(null) has no saved mode, so the choice appears again. Continuing with
        // the default cloud selection opens cloud activation and stores the mode "cloud".
        var cloud = Program(_db.Server, name, Options(null));
        cloud.Start();
        Assert.IsType<ModeChoiceViewModel>(cloud.Current).Continue.Execute(null);
        Assert.IsType<CloudActivationViewModel>(cloud.Current);
        Assert.Equal("cloud", cloud.Options.Current.Mode);
    }

    [Fact]
    public void A_server_that_refuses_the_saved_login_opens_the_connection_form_and_the_right_password_reconnects()
    {
        // With the wrong saved password the local start fails, and the connection form opens
        // prefilled with the saved host and user.
        var shell = Program(_db.Server with { Password = "stale" }, _db.Name, Options("local"));
        Start(shell);
        var form = Assert.IsType<ConnectionViewModel>(shell.Current);
        Assert.True(form.HasProblem);
        Assert.Equal((_db.Server.Host, _db.Server.User), (form.Host, form.User));

        form.Password = "not-the-password";
        form.Connect.Execute(null);
        // A wrong password leaves the form current with the server's error code in its text.
        // _saved stays null because the probe threw before the save line.
        Assert.StartsWith(Texts.Format("Connection.Failed", "28P01"), form.Error);
        Assert.Null(_saved);
        Assert.Same(form, shell.Current);

        // With the right superuser password the probe succeeds and Reconnect runs. The shell moves
        // on to setup because this database has no company yet.
        form.Password = _db.Server.Password!;
        form.Connect.Execute(null);
        Assert.Null(form.Error);
        Assert.IsType<SetupViewModel>(shell.Current);
        // The program now works as its own role, and keeps that login, not the superuser's password.
        Assert.Equal((DatabaseAdmin.AppRole, null), (_saved!.User, _saved.Password));
        Assert.True(shell.Admin.IsAppRole);
    }

    [Fact]
    public void The_app_role_on_a_database_not_ready_for_it_asks_for_a_superuser_who_creates_the_database_and_the_role()
    {
        var name = _db.NewName();
        // Connecting as the app role to a database that does not exist leads to the superuser page
        // rather than the connection form, and that page offers postgres as the default user.
        var shell = Program(_db.Server with { User = DatabaseAdmin.AppRole, Password = "stale" }, name, Options("local"));
        Start(shell);
        var admin = Assert.IsType<ServerAdminViewModel>(shell.Current);
        Assert.Equal("postgres", admin.User);

        admin.User = _db.Server.User;
        admin.Password = "not-the-password";
        admin.Submit.Execute(null);
        // A failed superuser login creates nothing on the server.
        Assert.StartsWith(Texts.Format("ServerAdmin.Failed", "28P01"), admin.Error);
        Assert.False(_db.Admin.Exists(name));

        admin.Password = _db.Server.Password!;
        admin.Submit.Execute(null);
        Assert.Null(admin.Error);
        // The password field is cleared after success, so the superuser's secret does not stay on
        // the page.
        Assert.Equal("", admin.Password);
        Assert.Equal(SchemaMigrator.Available()[^1].Version, _db.Admin.SchemaVersion(name));
        // _saved holds the app role through AppRoleSaved, not the superuser used to create it.
        Assert.Equal(DatabaseAdmin.AppRole, _saved!.User);
        Assert.True(shell.Admin.IsAppRole && shell.Admin.ReadyForAppRole(name));
        Assert.IsType<SetupViewModel>(shell.Current);

        // The restricted role then sets the company up and signs in, with no superuser.
        Office.SetUp(shell);
        Assert.Equal("admin", Office.SignIn(shell).User.UserId);
    }

    [Fact]
    public void With_no_licence_the_activation_page_shows_and_continuing_leaves_every_save_refused_as_read_only()
    {
        var options = Options("local");
        // Production keys and a fixed device identity, with nothing activated, make the shell show
        // the activation page after setup.
        var licensing = new LocalLicensing(options, _clock, LicenseKeys.Production, DeviceIdentity.From("machine", "mac", "install", "PC"),
            "1.0", () => new LicenseClient(new HttpClient { BaseAddress = _cloud.Address }));
        var shell = Program(_db.Server, _db.Name, options, licensing);
        Office.SetUp(shell);
        var activation = Assert.IsType<LocalActivationViewModel>(shell.Current);
        Assert.Equal(Texts.Get("License.ContinueReadOnly"), activation.ContinueText);

        // Continuing without activating leaves the condition Unlicensed, and the workspace then
        // offers a licence action.
        activation.Continue.Execute(null);
        var workspace = Office.SignIn(shell);
        Assert.Equal(LicenseCondition.Unlicensed, licensing.View.Condition);
        Assert.True(workspace.HasLicenseAction);

        workspace.Open("CustomerCard");
        var card = Assert.IsType<PartyCardViewModel>(workspace.ActiveDocument.Content);
        card.New.Execute(null);
        (card.Name, card.IsCustomer) = ("مكتبة الفجر", true);
        // The save is refused with the read-only text. A fresh session on the same store finds no
        // parties, so nothing reached the database.
        card.Save.Execute(null);
        Assert.Equal(Texts.Get("License.ReadOnly"), card.Error);
        Assert.DoesNotContain(card.Rows, r => r.Name == "مكتبة الفجر");
        Assert.Empty(ErpSession.Open(_db.Store, _clock)!.Kernel.Parties.All);

        // The next start (the same options) still finds no licence and goes to the activation page.
        var next = Program(_db.Server, _db.Name, options, new LocalLicensing(options, _clock, LicenseKeys.Production,
            DeviceIdentity.From("machine", "mac", "install", "PC"), "1.0", null));
        // This LocalLicensing has no client factory. The start still lands on activation because
        // nothing was activated in these options.
        next.Start();
        Assert.IsType<LocalActivationViewModel>(next.Current);
    }

    [Fact]
    public void A_user_signs_in_to_their_own_pages_is_remembered_for_the_next_start_and_signs_out_to_sign_in()
    {
        var options = Options("local");
        var shell = Program(_db.Server, _db.Name, options);
        Office.SetUp(shell);
        var office = Office.SignIn(shell);
        office.Open("Users");
        var users = Assert.IsType<UsersViewModel>(office.ActiveDocument.Content);
        (users.UserId, users.DisplayName, users.Password, users.PasswordConfirm) = ("sara", "سارة", "Sara#2026pass", "Sara#2026pass");
        // The assertions below show that Presets[1] allows sales invoices but not users or journal
        // vouchers.
        users.Preset = users.Presets[1];
        users.Save.Execute(null);
        Assert.Null(users.Error);
        office.Open("SignOut");
        var login = Assert.IsType<LoginViewModel>(shell.Current);
        (login.UserId, login.Password, login.Remember) = ("sara", "wrong", true);
        // A rejected sign-in stores nothing in the vault, even with Remember set.
        login.Submit.Execute(null);
        Assert.Equal(ErrorText.Of(Application.SignInService.Rejected), login.Error);
        Assert.Equal(0, _vault.Count);

        login.Password = "Sara#2026pass";
        // The correct password with Remember set stores the login, which the next shell below
        // reads back.
        login.Submit.Execute(null);
        var workspace = Assert.IsType<WorkspaceViewModel>(shell.Current);
        var allowed = workspace.Tabs.SelectMany(t => t.Groups).SelectMany(g => g.Commands).Where(c => c.IsAllowed)
            .Select(c => c.Command.Id).ToList();
        Assert.Contains("SalesInvoice", allowed);
        Assert.DoesNotContain("Users", allowed);
        Assert.DoesNotContain("JournalVoucher", allowed);
        // Opening a page the user may not use leaves the home page active.
        workspace.Open("Users");
        Assert.Equal("home", workspace.ActiveDocument.Page);

        var next = Program(_db.Server, _db.Name, options);
        next.Start();
        // The new shell prefills the remembered login, and signing in with those values succeeds.
        var remembered = Assert.IsType<LoginViewModel>(next.Current);
        Assert.True(remembered.Remember);
        Assert.Equal("sara", Office.SignIn(next, remembered.UserId, remembered.Password).User.UserId);
    }

    [Fact]
    public void Switching_the_language_reopens_the_workspace_in_english_on_the_options_page()
    {
        var shell = Program(_db.Server, _db.Name, Options("local"));
        Office.SetUp(shell);
        var before = Office.SignIn(shell);
        before.Open("Options");
        var options = Assert.IsType<OptionsViewModel>(before.ActiveDocument.Content);
        // Saving the language already in use changes nothing and only reports that.
        options.SaveLanguage.Execute(null);
        Assert.Equal(Texts.Get("Options.LanguageUnchanged"), options.Info);

        options.Language = "en";
        // Switching to English rebuilds the workspace as a new instance. It is still on the
        // options page, lays out left to right, and has English titles.
        options.SaveLanguage.Execute(null);
        var after = Assert.IsType<WorkspaceViewModel>(shell.Current);
        Assert.NotSame(before, after);
        Assert.IsType<OptionsViewModel>(after.ActiveDocument.Content);
        Assert.Equal((Texts.English, false), (Texts.Language, shell.IsRightToLeft));
        Assert.Equal(Texts.In("en", "Doc.Home"), after.Documents[0].Title);
        // The choice is stored on the signed-in user's record as well as in Texts.
        Assert.Equal("en", shell.Session!.Users.Find("admin")!.Language);
    }
}
