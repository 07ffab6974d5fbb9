/*
 * Drives the shell as the desktop does, over a fresh database. OpenAll opens pages one command at
 * a time and collects every error into a list of strings. The first test sets up a company and
 * fills it with demo data. It then signs in to both the office face and a warehouse face and opens
 * every command of each. The second test sets a licence checker on the shell. It checks that a
 * forged activation code is refused and that the company then refuses a write.
 */
using PublishingERP.Domain;
using PublishingERP.Presentation;

namespace PublishingERP.Tests;

/// <summary>The shell as the desktop drives it: first-run setup, sign-in, every page of both faces, and the licence gate.</summary>
public sealed class PresentationTests
{
    /// <summary>Opens each command's page and collects what went wrong; a local company's phone pairing says it needs the cloud.</summary>
    private static IEnumerable<string> OpenAll(WorkspaceViewModel workspace, IEnumerable<AppCommand> commands)
    {
        // OpenAll is an iterator, so no page opens until the result is enumerated; the ToList at
        // the call site runs both faces.
        foreach (var command in commands)
        {
            string? error;
            try
            {
                workspace.Open(command.Id);
                // Reads the page's Error only when its content is a PageViewModel; any other
                // content counts as no error.
                error = (workspace.ActiveDocument?.Content as PageViewModel)?.Error;
            }
            catch (Exception e) { error = e.GetType().Name + ": " + e.Message; }
            // The cloud-only answer from phone pairing is what a local company should give, so it
            // is not counted as a failure.
            if (error is not null && error != Texts.Get("PhonePair.CloudOnly")) yield return command.Id + ": " + error;
        }
    }

    [Fact]
    public void A_new_company_is_set_up_and_its_administrator_opens_every_page_of_both_faces()
    {
        using var db = new TestDatabase();
        var office = new ShellViewModel(db.Admin, db.Name, new SystemClock(), Office.Options());
        Office.SetUp(office);
        var workspace = Office.SignIn(office);
        Assert.Equal("admin", office.Session!.CurrentUser!.UserId);
        DemoData.Populate(office.Session);

        // A second shell on the same database with the warehouse face. It needs no setup because
        // the company already exists, so it goes straight to sign-in.
        var warehouse = new ShellViewModel(db.Admin, db.Name, new SystemClock(), Office.Options()) { Face = "warehouse" };
        warehouse.Start();
        var store = Office.SignIn(warehouse);

        // Office pages come from the full command catalog, and warehouse pages from every command
        // in every group of the warehouse tabs.
        var failures = OpenAll(workspace, CommandCatalog.All.Select(c => c.Command))
            .Concat(OpenAll(store, CommandCatalog.WarehouseTabs.SelectMany(t => t.Groups).SelectMany(g => g.Commands)))
            .ToList();
        // On failure, the message lists each page id with its error, one per line.
        Assert.True(failures.Count == 0, string.Join("\n", failures));
    }

    [Fact]
    public void An_offline_code_that_does_not_verify_is_refused_and_the_company_stays_read_only()
    {
        using var db = new TestDatabase();
        var options = Office.Options();
        var clock = new SystemClock();
        // A local licence checker with the production keys, a fixed device identity and no online
        // client, so only an offline code can activate.
        var shell = new ShellViewModel(db.Admin, db.Name, clock, options)
        {
            Licensing = new LocalLicensing(options, clock, LicenseKeys.Production,
                DeviceIdentity.From("machine", "mac", "install", "PC"), "1.0", online: null),
        };
        Office.SetUp(shell);

        // A company made in code has no grace days, so the activation page comes first.
        var activation = Assert.IsType<LocalActivationViewModel>(shell.Current);
        activation.ActivationCode = "RQL-" + new string('A', 120);   // well formed, signed by no one
        activation.Submit.Execute(null);
        // The forged code is refused, no code is stored, and the company stays unlicensed.
        Assert.Equal(Texts.Get("Cloud.Activation.Wrong"), activation.Error);
        Assert.Null(shell.Licensing.State.Code);
        Assert.Equal(LicenseCondition.Unlicensed, shell.Licensing.View.Condition);

        // Continuing without a licence still reaches sign-in.
        activation.Continue.Execute(null);
        Office.SignIn(shell);
        // Saving a party while unlicensed throws CloudException with the Unlicensed failure, and
        // the party is not added.
        var refused = Assert.Throws<CloudException>(() => SessionCommands.Do(shell.Session!, shell.Session!.MasterData.SaveParty,
            new Party("C-1", "عميل", PartyRoles.Customer)));
        Assert.Equal(CloudFailure.Unlicensed, refused.Failure);
        Assert.Null(shell.Session!.Kernel.Parties.Find("C-1"));
    }
}
