using PublishingERP.Domain;
using PublishingERP.Presentation;

namespace PublishingERP.Tests;

/// <summary>The shell as the desktop drives it: first-run setup, sign-in, every page of both faces, and the licence gate.</summary>
public sealed class PresentationTests
{
    private const string Password = "Admin#2026pass";

    private static MemoryOptions Options() => new(new LocalOptions(Path.GetTempPath(), Path.GetTempPath(), Path.GetTempPath(),
        false, Mode: "local", WarehouseMode: "local"));

    /// <summary>Fills the first-run page as a user would and creates the company.</summary>
    private static void SetUp(ShellViewModel shell)
    {
        shell.Start();
        var setup = Assert.IsType<SetupViewModel>(shell.Current);
        setup.CompanyName = "دار الاختبار";
        setup.SelectCountry("EG");
        setup.VatPercent = "14";
        setup.Capitalize = true;
        (setup.AdminUserId, setup.AdminDisplayName, setup.Password, setup.PasswordConfirm) = ("admin", "المدير", Password, Password);
        setup.Create.Execute(null);
        Assert.Null(setup.Error);
    }

    private static WorkspaceViewModel SignIn(ShellViewModel shell)
    {
        var login = Assert.IsType<LoginViewModel>(shell.Current);
        (login.UserId, login.Password) = ("admin", Password);
        login.Submit.Execute(null);
        Assert.Null(login.Error);
        return Assert.IsType<WorkspaceViewModel>(shell.Current);
    }

    /// <summary>Opens each command's page and collects what went wrong; a local company's phone pairing says it needs the cloud.</summary>
    private static IEnumerable<string> OpenAll(WorkspaceViewModel workspace, IEnumerable<AppCommand> commands)
    {
        foreach (var command in commands)
        {
            string? error;
            try
            {
                workspace.Open(command.Id);
                error = (workspace.ActiveDocument?.Content as PageViewModel)?.Error;
            }
            catch (Exception e) { error = e.GetType().Name + ": " + e.Message; }
            if (error is not null && error != Texts.Get("PhonePair.CloudOnly")) yield return command.Id + ": " + error;
        }
    }

    [Fact]
    public void A_new_company_is_set_up_and_its_administrator_opens_every_page_of_both_faces()
    {
        using var db = new TestDatabase();
        var office = new ShellViewModel(db.Admin, db.Name, new SystemClock(), Options());
        SetUp(office);
        var workspace = SignIn(office);
        Assert.Equal("admin", office.Session!.CurrentUser!.UserId);
        DemoData.Populate(office.Session);

        var warehouse = new ShellViewModel(db.Admin, db.Name, new SystemClock(), Options()) { Face = "warehouse" };
        warehouse.Start();
        var store = SignIn(warehouse);

        var failures = OpenAll(workspace, CommandCatalog.All.Select(c => c.Command))
            .Concat(OpenAll(store, CommandCatalog.WarehouseTabs.SelectMany(t => t.Groups).SelectMany(g => g.Commands)))
            .ToList();
        Assert.True(failures.Count == 0, string.Join("\n", failures));
    }

    [Fact]
    public void An_offline_code_that_does_not_verify_is_refused_and_the_company_stays_read_only()
    {
        using var db = new TestDatabase();
        var options = Options();
        var clock = new SystemClock();
        var shell = new ShellViewModel(db.Admin, db.Name, clock, options)
        {
            Licensing = new LocalLicensing(options, clock, LicenseKeys.Production,
                DeviceIdentity.From("machine", "mac", "install", "PC"), "1.0", online: null),
        };
        SetUp(shell);

        // A company made in code has no grace days, so the activation page comes first.
        var activation = Assert.IsType<LocalActivationViewModel>(shell.Current);
        activation.ActivationCode = "RQL-" + new string('A', 120);   // well formed, signed by no one
        activation.Submit.Execute(null);
        Assert.Equal(Texts.Get("Cloud.Activation.Wrong"), activation.Error);
        Assert.Null(shell.Licensing.State.Code);
        Assert.Equal(LicenseCondition.Unlicensed, shell.Licensing.View.Condition);

        activation.Continue.Execute(null);
        SignIn(shell);
        var refused = Assert.Throws<CloudException>(() => SessionCommands.Do(shell.Session!, shell.Session!.MasterData.SaveParty,
            new Party("C-1", "عميل", PartyRoles.Customer)));
        Assert.Equal(CloudFailure.Unlicensed, refused.Failure);
        Assert.Null(shell.Session!.Kernel.Parties.Find("C-1"));
    }
}
