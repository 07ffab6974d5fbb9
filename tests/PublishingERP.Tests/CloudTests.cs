/*
 * Runs the cloud paths end to end: a company is set up in a local database with one customer, then
 * a CloudServer on a local port hosts that database under an activation code. Each test builds a
 * shell whose CloudFactory points a CloudClient at the server, activates, signs in and works
 * through the workspace pages, reading the results back from the shell, the server state or the
 * local store. The constructor order matters, since the customer saved before start-up is what the
 * signed-in workspace must then list; Dispose stops the server before the database it connects to
 * is removed.
 */
using System.Net.Http.Json;
using PublishingERP.CloudService;
using PublishingERP.Domain;
using PublishingERP.Presentation;

namespace PublishingERP.Tests;

/// <summary>The cloud jobs, each driven from the shell against the running stand-in of the vendor's service.</summary>
public sealed class CloudTests : IDisposable
{
    /// <summary>
    /// The code the hosted company is registered under; the tests type it into the activation
    /// pages.
    /// </summary>
    private const string Activation = "RQ7F3K9M2P";
    private readonly Office _office = new();
    private readonly SystemClock _clock = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("cloud-tests").FullName;
    private readonly CloudServer _server;

    /// <summary>A company set up on the local path, with one customer, then hosted by the stand-in.</summary>
    public CloudTests()
    {
        // Saved locally before the server starts, so the cloud workspace must find it in the
        // company it reads.
        SessionCommands.Do(_office.Session, _office.Session.MasterData.SaveParty, new Party("C-1", "مكتبة النور", PartyRoles.Customer));
        // Port 0 lets the system pick a free port; tests read the real address from
        // _server.Address.
        _server = CloudServer.Start(new CloudSettings
        {
            Address = "http://127.0.0.1:0",
            ConnectionString = _office.Db.Server.ConnectionString("postgres"),
            CoversFolder = _folder,
            CoversAddress = "https://127.0.0.1:0",
            Companies = [new HostedCompanySettings { Database = _office.Db.Name, Activation = Activation }],
        });
    }

    public void Dispose()
    {
        // The server uses the office database server's connection string, so it is stopped before
        // the office is disposed.
        _server.Dispose();
        _office.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Both the program and warehouse modes take the mode given, so one setting switches the whole
    /// shell between cloud and local.
    /// </summary>
    private MemoryOptions Options(string mode) => new(new LocalOptions(_folder, _folder, _folder, false, Mode: mode, WarehouseMode: mode));

    private ShellViewModel CloudShell() => new(_office.Db.Admin, _office.Db.Name, _clock, Options("cloud"))
    {
        CloudFactory = () => new CloudClient(new HttpClient { BaseAddress = _server.Address }, _clock),
    };

    /// <summary>Activates with the company's code and signs in as its administrator.</summary>
    private WorkspaceViewModel SignIn(ShellViewModel shell)
    {
        // Start shows activation first, then login after a good code, then the workspace after a
        // good password.
        shell.Start();
        var activation = Assert.IsType<CloudActivationViewModel>(shell.Current);
        activation.ActivationCode = Activation;
        activation.Submit.Execute(null);
        var login = Assert.IsType<CloudLoginViewModel>(shell.Current);
        (login.UserId, login.Password) = ("admin", Office.Password);
        login.Submit.Execute(null);
        Assert.Null(login.Error);
        return Assert.IsType<WorkspaceViewModel>(shell.Current);
    }

    private static T Open<T>(WorkspaceViewModel workspace, string id)
    {
        workspace.Open(id);
        // Opening a page makes it the active document, whose content is the page's view model.
        return Assert.IsType<T>(workspace.ActiveDocument.Content);
    }

    [Fact]
    public void The_service_checks_the_activation_code_and_the_password_and_the_workspace_reads_the_company_from_its_replica()
    {
        var shell = CloudShell();
        shell.Start();
        var activation = Assert.IsType<CloudActivationViewModel>(shell.Current);
        // A wrong code leaves an error and stores no activation.
        activation.ActivationCode = "WRONG1234";
        activation.Submit.Execute(null);
        Assert.Equal(Texts.Get("Cloud.Activation.Wrong"), activation.Error);
        Assert.Null(shell.Options.Current.CloudActivation);

        // Typed in lower case, the code is still accepted; options then hold it as registered,
        // with the database name upper-cased as the company.
        activation.ActivationCode = Activation.ToLowerInvariant();
        activation.Submit.Execute(null);
        Assert.Equal((Activation, _office.Db.Name.ToUpperInvariant(), "دار الاختبار"),
            (shell.Options.Current.CloudActivation, shell.Options.Current.CloudCompany, shell.Options.Current.CloudCompanyName));

        var login = Assert.IsType<CloudLoginViewModel>(shell.Current);
        (login.UserId, login.Password) = ("admin", "not the password");
        login.Submit.Execute(null);
        // A wrong password keeps the same login page showing with the sign-in service's rejection
        // text.
        Assert.Equal(ErrorText.Of(Application.SignInService.Rejected), login.Error);
        Assert.Same(login, shell.Current);

        login.Password = Office.Password;
        login.Submit.Execute(null);
        var workspace = Assert.IsType<WorkspaceViewModel>(shell.Current);
        // Once signed in, commands go through the remote gateway, not straight to a local store.
        Assert.IsType<RemoteCommandGateway>(shell.Session!.Gateway);
        var customers = Open<PartyCardViewModel>(workspace, "CustomerCard");
        Assert.Contains(customers.Rows, r => r.Code == "C-1" && r.Name == "مكتبة النور");
    }

    [Fact]
    public void A_save_is_read_only_until_the_subscription_is_paid_and_then_reaches_every_signed_in_session()
    {
        var shell = CloudShell();
        var office = SignIn(shell);
        var other = CloudShell();
        SignIn(other);

        var card = Open<PartyCardViewModel>(office, "CustomerCard");
        card.New.Execute(null);
        (card.Name, card.IsCustomer) = ("دار الكتب", true);
        card.Save.Execute(null);
        Assert.Equal(Texts.Get("Subscription.ReadOnly"), card.Error);

        _server.State.RecordPurchase(_office.Db.Name);
        card.Save.Execute(null);
        Assert.Null(card.Error);
        var code = card.Code;
        Assert.Contains(card.Rows, r => r.Code == code && r.Name == "دار الكتب");
        Assert.True(SpinWait.SpinUntil(() => other.Session!.Kernel.Parties.Find(code) is not null, TimeSpan.FromSeconds(20)));

        // A cover goes up to the service, which answers with an https address it serves the file from.
        var item = Open<ItemCardViewModel>(office, "ItemCard");
        (item.IsBook, item.Name, item.PriceText, item.Isbn) = (true, "رحلة إلى الصحراء", "120", "9789771234562");
        item.Save.Execute(null);
        var cover = Path.Combine(_folder, "cover.jpg");
        File.WriteAllBytes(cover, [0xFF, 0xD8, 0xFF, 0xD9]);
        (shell.CoverImaging, item.PickCover) = (jpeg => jpeg, () => cover);
        item.ChangeCover.Execute(null);
        Assert.Null(item.Error);
        Assert.StartsWith(_server.State.CoversAddress + "/covers/", item.CoverUrl);
        // The URL is also stored with the company, read back through a fresh local session.
        Assert.Equal(item.CoverUrl, ErpSession.Open(_office.Db.Store, _clock)!.Kernel.Covers.Of(item.Code)!.Url);
        // This handler accepts any server certificate so the test can read the https covers
        // address.
        using var served = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });
        Assert.Equal(File.ReadAllBytes(cover), served.GetByteArrayAsync(item.CoverUrl).Result);
    }

    [Fact]
    public void A_cloud_backup_downloads_a_dump_that_restores_into_a_working_company()
    {
        var backup = Open<BackupViewModel>(SignIn(CloudShell()), "Backup");
        backup.Create.Execute(null);
        Assert.Null(backup.Error);

        // The downloaded dump is restored into a new database, and the customer saved in the
        // constructor must be in it.
        var restored = _office.Db.Admin.Restore(backup.LastFile!, _office.Db.NewName());
        Assert.Equal("مكتبة النور", ErpSession.Open(restored, _clock)!.Kernel.Parties.Find("C-1")!.Name);
    }

    [Fact]
    public void Phone_pairing_shows_a_code_and_names_the_phone_once_it_has_used_it()
    {
        var pair = Open<PhonePairViewModel>(SignIn(CloudShell()), "PhonePair");
        pair.Stop();
        Assert.True(pair.ShowCode);
        // The pairing code is what follows #pair= in the page's URL; 6 is the length of that
        // marker.
        var code = pair.Url[(pair.Url.IndexOf("#pair=", StringComparison.Ordinal) + 6)..];

        // Before the phone uses the code, a check reports no pairing.
        pair.Check();
        Assert.False(pair.IsPaired);
        using var phone = new HttpClient { BaseAddress = _server.Address };
        // The phone posts the code with its own name, and the next check reports the page paired,
        // naming that device.
        phone.PostAsJsonAsync("api/scan/pair", new { code, device = "هاتف المخزن" }).Result.EnsureSuccessStatusCode();
        pair.Check();
        Assert.True(pair.IsPaired);
        Assert.Equal(Texts.Format("PhonePair.Paired", Display.Isolate("هاتف المخزن")), pair.Info);
    }

    [Fact]
    public void A_local_activation_code_is_refused_by_the_licence_server()
    {
        // A separate database, so the local path starts without the cloud company's activation.
        using var db = new TestDatabase();
        var options = Options("local");
        // Local licensing reaches the same server through a LicenseClient; the cloud company's
        // code must be refused there too.
        var shell = new ShellViewModel(db.Admin, db.Name, _clock, options)
        {
            Licensing = new LocalLicensing(options, _clock, LicenseKeys.Production,
                DeviceIdentity.From("machine", "mac", "install", "PC"), "1.0",
                online: () => new LicenseClient(new HttpClient { BaseAddress = _server.Address })),
        };
        Office.SetUp(shell);

        var activation = Assert.IsType<LocalActivationViewModel>(shell.Current);
        activation.ActivationCode = Activation;
        activation.Submit.Execute(null);
        Assert.Equal(Texts.Get("Cloud.Activation.Wrong"), activation.Error);
        // A refused code leaves no licence code or server recorded.
        Assert.Null(shell.Licensing.State.Code);
        Assert.Null(shell.Licensing.State.Server);
    }
}
