using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Npgsql;
using PublishingERP.Domain;
using PublishingERP.Persistence;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop;

public partial class App
{
    /// <summary>
    /// Fixed values make the pairing screen render the same way on every run; only the device name
    /// varies.
    /// </summary>
    internal static PhonePairViewModel PhonePair(string device) => new("سمير نبيل",
        () => ("RenderPairCodeAbCdEfGhIjKlMnOpQrSt", 30), _ => device,
        // A scan of it opens the cloud's own pairing screen.
        code => "https://cloud.erp-vendor.example/scan#pair=" + code,
        false);

    /// <summary>
    /// The render mode (--render): lays the program's screens out at 1366x768 and saves each as a
    /// PNG into <paramref name="target"/>, on a sample company made afresh on the settings' server
    /// (setup, sign-in, home, every ribbon page, pairing), then the cloud's activation and sign-in
    /// answered offline. Returns the exit code: 0 when every screen was drawn, 1 when one failed.
    /// </summary>
    private int RenderScreens(string target, string font)
    {
        const string database = "publishing_erp_render";
        const string user = "admin", password = "Render-2026";
        try
        {
            Directory.CreateDirectory(target);
            var settings = AppSettings.Load();
            var server = ServerAddress.Parse(settings.ConnectionString);
            var admin = new DatabaseAdmin(cs => new NpgsqlConnection(cs), server, settings.ServerToolsDir)
            { ClearPools = NpgsqlConnection.ClearAllPools };
            // A render always starts from an empty company, so every run draws the same figures.
            if (admin.Exists(database))
                admin.Drop(database);
            var clock = new SystemClock();
            var folder = Path.Combine(Path.GetTempPath(), "PublishingERP-Render");
            var shell = new ShellViewModel(admin, database, clock, folder)
            {
                Face = Face.Current,
                Updates = new UpdateService(new RenderUpdateSource(), AppVersion, folder, Face.Current == "main" ? null : Face.Current),
                ProgramVersion = AppVersion,
                ProgramBuildDate = BuildDate,
                SettingsFolder = folder,
            };
            // Behind the licence gate as the program runs (App.StartMain): unlicensed, the activation page shows.
            if (LicenseKeys.Production.Count > 0)
                shell.Licensing = new LocalLicensing(shell.Options, clock, LicenseKeys.Production,
                    DeviceIdentity.From(null, null, "render", Environment.MachineName),
                    $"{AppVersion.Major}.{AppVersion.Minor}.{AppVersion.Build}", null, Face.Current);
            var window = Stage(shell);
            var count = 0;
            // Each file is named by its order, the page and the font, so runs with two fonts sit side by side.
            void Shot(string name, object? page)
            {
                if (page is not null)
                    ScrollFormsToEnd(window, page);
                SaveSnapshot(window, Path.Combine(target, $"{++count:00}-{name.Replace(':', '-')}-{font}.png"));
            }

            shell.Start();
            var setup = shell.Current as SetupViewModel ?? throw new InvalidOperationException($"لم تظهر صفحة إنشاء الشركة بل {shell.Current?.GetType().Name}.");
            Shot("setup", setup);
            setup.CompanyName = "دار المعرفة للنشر";
            setup.SelectCountry("EG");
            setup.VatPercent = "14";
            setup.Capitalize = true;
            setup.AdminUserId = user;
            setup.AdminDisplayName = "سمير نبيل";
            setup.Password = setup.PasswordConfirm = password;
            setup.Create.Execute(null);
            // Without a licence, the activation page is drawn and left the way a user leaves it: read-only.
            if (shell.Current is LocalActivationViewModel gate)
            {
                Shot("activation", gate);
                gate.Continue.Execute(null);
            }
            var login = shell.Current as LoginViewModel ?? throw new InvalidOperationException(setup.Error);
            Shot("login", login);
            login.UserId = user;
            login.Password = password;
            login.Submit.Execute(null);
            var workspace = shell.Current as WorkspaceViewModel ?? throw new InvalidOperationException(login.Error);
            DemoData.Populate(shell.Session!);
            workspace.DataChanged();
            Shot("home", workspace.ActiveDocument.Content);

            // Every page the ribbon opens, with its own tab selected; the pairing page with its code
            // pinned, so it draws the same on every run.
            foreach (var tab in workspace.Tabs)
            {
                workspace.SelectTab(tab.Id);
                foreach (var command in tab.Groups.SelectMany(g => g.Commands).Where(c => c.IsAvailable))
                {
                    var page = command.Command.Page!;
                    if (page is "signout" or "help")
                        continue;
                    if (page == "phonepair")
                    {
                        var pairing = new DocumentTab(page, command.Title, command.Icon, PhonePair(Environment.MachineName), true, d => workspace.Documents.Remove(d));
                        workspace.Documents.Add(pairing);
                        workspace.ActiveDocument = pairing;
                    }
                    else
                        workspace.Execute(command.Command);
                    // A page the workspace did not open (the locked developer tools) is not drawn.
                    if (workspace.ActiveDocument.Page != page && workspace.ActiveDocument.Page != "reports")
                        continue;
                    Shot(page, workspace.ActiveDocument.Content);
                }
            }

            // The cloud's pages, answered offline from what this company's session read.
            var (recording, snapshot) = QuerySnapshot.Recording(() => new NpgsqlConnection(server.ConnectionString(database)));
            ErpSession.Open(recording, clock);
            var cloudHandler = new RenderCloudHandler(snapshot.ToJson(), shell.Session!.CurrentUser!, password, setup.CompanyName);
            var device = DeviceIdentity.From(null, null, "render", Environment.MachineName);
            var cloud = new ShellViewModel(admin, database, clock, folder)
            {
                Face = Face.Current,
                CloudFactory = () => new CloudClient(new System.Net.Http.HttpClient(cloudHandler) { BaseAddress = new Uri(AppSettings.DefaultCloudUrl) },
                    clock, device, $"{AppVersion.Major}.{AppVersion.Minor}.{AppVersion.Build}", Face.Current),
                Dispatch = action => Dispatcher.BeginInvoke(action),
            };
            window.DataContext = cloud;
            cloud.ChooseMode("cloud");
            var activation = cloud.Current as CloudActivationViewModel ?? throw new InvalidOperationException($"لم تظهر صفحة تفعيل السحابة بل {cloud.Current?.GetType().Name}.");
            Shot("cloud-activation", activation);
            activation.ActivationCode = "RQ7F-3K9M-2P";
            activation.Submit.Execute(null);
            var cloudLogin = cloud.Current as CloudLoginViewModel ?? throw new InvalidOperationException(activation.Error);
            Shot("cloud-login", cloudLogin);
            cloudLogin.UserId = user;
            cloudLogin.Password = password;
            cloudLogin.Submit.Execute(null);
            var cloudWorkspace = cloud.Current as WorkspaceViewModel ?? throw new InvalidOperationException(cloudLogin.Error);
            Shot("cloud-home", cloudWorkspace.ActiveDocument.Content);
            return 0;
        }
        catch (Exception ex)
        {
            // No message box: the caller of a render waits for an exit code, not a click.
            Console.Error.WriteLine(ex);
            return 1;
        }
    }

    /// <summary>The main window at exactly 1366x768, shown off screen so nothing flashes while it is drawn.</summary>
    private static MainWindow Stage(ShellViewModel shell)
    {
        var window = new MainWindow
        {
            DataContext = shell,
            WindowState = WindowState.Normal,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -20000,
            Top = -20000,
            Width = 1366,
            Height = 768,
            ShowActivated = false,
            ShowInTaskbar = false,
        };
        window.Show();
        return window;
    }
}
