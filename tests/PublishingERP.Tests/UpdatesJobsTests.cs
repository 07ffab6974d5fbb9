/*
 * Runs the update, help and developer-gate paths against a real HTTP server on loopback. Site
 * serves byte arrays keyed by URL path, and tests swap entries in that map between calls to change
 * what is published. Feed reads the site for UpdateService. Signed builds manifests in the signed
 * form: a base64 payload plus an ECDSA signature over it. Checks and installs finish
 * asynchronously, so tests poll the busy and banner flags through Until before asserting.
 * Launching the installer and reporting a new cloud address are captured in collections instead of
 * being carried out.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Presentation;

namespace PublishingERP.Tests;

/// <summary>The program's updates (banner, page, installer), its help site and its developer gate.</summary>
public sealed class UpdatesJobsTests
{
    /// <summary>The update site on loopback: serves whatever file is put under a path, 404 otherwise.</summary>
    private sealed class Site : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// Keyed by absolute URL path such as "/latest.json"; tests replace entries while the
        /// serving loop reads them.
        /// </summary>
        public ConcurrentDictionary<string, byte[]> Files { get; } = new();
        public Uri Root { get; }

        public Site()
        {
            // Binding to port 0 lets the system choose a free port; the port is read and released
            // so that HttpListener can take it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Root = new Uri($"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/");
            free.Stop();
            _listener.Prefixes.Add(Root.AbsoluteUri);
            _listener.Start();
            // The serving loop runs unawaited for as long as the site lives.
            _ = Serve();
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes the pending wait throw, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // Disposing the response sends either the body or the 404 status.
                using var response = context.Response;
                if (Files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                    await response.OutputStream.WriteAsync(body);
                else response.StatusCode = 404;
            }
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>The feed over plain HTTP, as the program's source reads it over HTTPS.</summary>
    private sealed class Feed(Uri manifest) : IUpdateSource
    {
        /// <summary>
        /// One client is shared by every feed instance.
        /// </summary>
        private static readonly HttpClient Http = new();
        public Uri ManifestUri { get; } = manifest;
        public Task<string> ReadManifestAsync(CancellationToken ct) => Http.GetStringAsync(ManifestUri, ct);

        public async Task DownloadAsync(Uri file, Stream target, IProgress<long>? progress, CancellationToken ct)
        {
            // Reads the headers first, so a 404 from the site throws before any body is copied.
            using var response = await Http.GetAsync(file, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            await response.Content.CopyToAsync(target, ct);
            // Progress is reported once, with the target's full length after the copy.
            progress?.Report(target.Length);
        }
    }

    /// <summary>
    /// The fields are serialised to JSON, UTF-8 encoded and base64'd as the payload, and the
    /// signature is SHA-256 ECDSA over the ASCII bytes of that base64 string. The sha256 field is
    /// the installer's hex hash, and size defaults to the installer's length unless a caller passes
    /// another.
    /// </summary>
    private static string Signed(ECDsa key, string version, byte[] installer, int? size = null)
    {
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(new JsonObject
        {
            ["version"] = version, ["file"] = "Setup-" + version + ".exe", ["sha256"] = Convert.ToHexString(SHA256.HashData(installer)),
            ["size"] = size ?? installer.Length, ["published"] = "2026-12-01", ["notes"] = new JsonArray("فواتير أسرع", "تقارير جديدة"),
            ["cloud"] = "https://cloud2.example/",
        }.ToJsonString()));
        return new JsonObject
        {
            ["payload"] = payload,
            ["signature"] = Convert.ToBase64String(key.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256)),
        }.ToJsonString();
    }

    /// <summary>
    /// Polls every 20 ms, at most 500 times (about 10 seconds), then asserts the condition so that
    /// a timeout fails the test.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    [Fact]
    public async Task The_banner_and_the_updates_page_find_a_newer_version_refuse_a_damaged_download_and_hand_a_sound_one_to_the_installer()
    {
        // A P-256 key pair: the service is given the public half as PEM, and Signed signs with the
        // private half.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var site = new Site();
        var installer = Encoding.UTF8.GetBytes("the 2.1.0 installer, byte for byte");
        // The first manifest announces 2.0.5, the same version the service is built with, so
        // nothing is newer.
        site.Files["/latest.json"] = Encoding.UTF8.GetBytes(Signed(key, "2.0.5", installer));
        // A unique temp folder per run, deleted at the end of the test.
        var folder = Path.Combine(Path.GetTempPath(), "erp-updates-" + Guid.NewGuid().ToString("N"));
        var (launched, moved) = (new List<string>(), new ConcurrentQueue<Uri>());

        using var db = new TestDatabase();
        var shell = new ShellViewModel(db.Admin, db.Name, new SystemClock(), Office.Options())
        {
            Updates = new UpdateService(new Feed(new Uri(site.Root, "latest.json")), new Version(2, 0, 5), folder, null,
                [key.ExportSubjectPublicKeyInfoPem()]),
            LaunchInstaller = launched.Add,
            CloudAddressChanged = moved.Enqueue,
        };
        Office.SetUp(shell);
        var workspace = Office.SignIn(shell);

        // Nothing newer: no banner, and the page says so; where the cloud now lives is taken all the same.
        await workspace.CheckForUpdateQuietly();
        // The cloud address arrives asynchronously, so the test waits for it and then checks that
        // every report carries the manifest's address.
        await Until(() => moved.Count > 0);
        Assert.All(moved, cloud => Assert.Equal(new Uri("https://cloud2.example/"), cloud));
        workspace.OpenUpdates.Execute(null);
        var page = Assert.IsType<UpdatesViewModel>(workspace.ActiveDocument.Content);
        page.Check.Execute(null);
        await Until(() => !page.IsBusy);
        Assert.Equal(Texts.Get("Update.None"), page.Status);
        Assert.False(page.HasUpdate);
        Assert.False(workspace.HasUpdateBanner);

        // 2.1.0 is published, but the file on the site is cut short.
        site.Files["/latest.json"] = Encoding.UTF8.GetBytes(Signed(key, "2.1.0", installer));
        // Only the first 10 bytes are served, while the manifest's size field is the full length.
        site.Files["/Setup-2.1.0.exe"] = installer[..10];
        await workspace.CheckForUpdateQuietly();
        // The quiet check raises the banner asynchronously.
        await Until(() => workspace.HasUpdateBanner);
        Assert.Equal(Texts.Format("Update.Banner", Display.Isolate("2.1.0")), workspace.UpdateBanner);
        page.Check.Execute(null);
        await Until(() => !page.IsBusy);
        Assert.Equal(Texts.Format("Update.Available", Display.Isolate("2.1.0"), Display.Date(new DateOnly(2026, 12, 1))), page.Status);
        Assert.Equal(["فواتير أسرع", "تقارير جديدة"], page.Notes);
        page.Install.Execute(null);
        await Until(() => !page.IsBusy);
        Assert.Equal(Texts.Get("Update.SizeMismatch"), page.Error);
        // After the failed install the status still offers 2.1.0, nothing is launched, and no
        // partial file is left in the folder.
        Assert.Equal(Texts.Format("Update.Available", Display.Isolate("2.1.0"), Display.Date(new DateOnly(2026, 12, 1))), page.Status);
        Assert.Empty(launched);
        Assert.Empty(Directory.GetFiles(folder));

        // The sound file is downloaded into the folder and handed to the installer.
        site.Files["/Setup-2.1.0.exe"] = installer;
        page.Install.Execute(null);
        await Until(() => !page.IsBusy);
        Assert.Null(page.Error);
        Assert.Equal(Texts.Get("Update.Installing"), page.Status);
        // Progress reads 100 once the full download has been reported.
        Assert.Equal(100, page.Progress);
        Assert.Equal(Path.Combine(folder, "Setup-2.1.0.exe"), Assert.Single(launched));
        // The launched file matches the served installer byte for byte.
        Assert.Equal(installer, File.ReadAllBytes(launched[0]));
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task An_unsigned_manifest_announces_its_version_but_nothing_is_downloaded_and_a_clerk_may_not_install()
    {
        using var site = new Site();
        var installer = Encoding.UTF8.GetBytes("an installer nobody signed for");
        // A bare manifest with no payload and signature wrapper, even though its hash and size
        // match the installer.
        site.Files["/latest.json"] = Encoding.UTF8.GetBytes(new JsonObject
        {
            ["version"] = "3.0.0", ["file"] = "Setup-3.0.0.exe", ["sha256"] = Convert.ToHexString(SHA256.HashData(installer)),
            ["size"] = installer.Length,
        }.ToJsonString());
        site.Files["/Setup-3.0.0.exe"] = installer;
        var folder = Path.Combine(Path.GetTempPath(), "erp-updates-" + Guid.NewGuid().ToString("N"));
        var launched = new List<string>();
        // Built without the list of public keys.
        var updates = new UpdateService(new Feed(new Uri(site.Root, "latest.json")), new Version(2, 0, 5), folder, null);

        var page = new UpdatesViewModel(updates, launched.Add);
        page.Check.Execute(null);
        await Until(() => !page.IsBusy);
        Assert.True(page.HasUpdate);
        page.Install.Execute(null);
        await Until(() => !page.IsBusy);
        // The version shows as available, yet the install is refused as unsigned and the download
        // folder is never created.
        Assert.Equal(Texts.Get("Update.Unsigned"), page.Error);
        Assert.Empty(launched);
        Assert.False(Directory.Exists(folder));

        // The office page hands the install to administrators only.
        var clerk = new UpdatesViewModel(updates, launched.Add, canInstall: false);
        clerk.Check.Execute(null);
        await Until(() => !clerk.IsBusy);
        Assert.True(clerk.HasUpdate);
        // With canInstall false the update still shows, but the Install command cannot run.
        Assert.False(clerk.Install.CanExecute(null));
    }

    [Fact]
    public void Help_opens_the_help_site_derived_from_the_update_address()
    {
        using var office = new Office();
        var opened = new List<Uri>();
        // Two feed addresses of different shapes, each turned into a help site by HelpSite.From.
        foreach (var feed in new[] { "https://updates.erp-vendor.example/latest.json", "https://erp-vendor.example/feed/latest.json" })
        {
            // As App gives the shell its help: the site that goes with the update address.
            office.Shell.OpenHelp = () => opened.Add(HelpSite.From(new Uri(feed)));
            // Opening Help calls the shell's OpenHelp delegate, and the active page stays home.
            office.Workspace.Open("Help");
        }

        // A feed on an updates host gives the root of the matching help host; a feed under a path
        // gives a blog folder beside the manifest.
        Assert.Equal([new Uri("https://help.erp-vendor.example/"), new Uri("https://erp-vendor.example/feed/blog/")], opened);
        Assert.Equal("home", office.Workspace.ActiveDocument.Page);
    }

    [Fact]
    public void The_developer_tools_open_for_the_right_password_and_three_wrong_ones_lock_even_the_right_one_out()
    {
        using var office = new Office();
        // The gate holds a hash of the password, not the password itself.
        office.Shell.Developer.Key = PasswordHasher.Hash("Dev#2026-key");

        var about = office.Open<AboutViewModel>("About");
        Assert.True(about.HasDeveloperMode);
        about.OpenDevPrompt.Execute(null);
        // The right password with surrounding spaces is accepted, so the entry is trimmed before
        // it is checked.
        about.DevPassword = " Dev#2026-key ";
        about.UnlockDeveloper.Execute(null);
        Assert.Equal(WorkspaceViewModel.DeveloperPage, office.Workspace.ActiveDocument.Page);

        about = office.Open<AboutViewModel>("About");
        // A change of case and an empty entry each count as wrong attempts.
        foreach (var attempt in new[] { "dev#2026-key", "" })
        {
            about.DevPassword = attempt;
            about.UnlockDeveloper.Execute(null);
            Assert.Equal(Texts.Get("Dev.Wrong"), about.DevError);
        }
        Assert.False(office.Shell.Developer.IsUnlocked);

        about.DevPassword = "guess";
        // The third wrong attempt switches the message to the locked one.
        about.UnlockDeveloper.Execute(null);
        Assert.Equal(Texts.Format("Dev.Locked", 5), about.DevError);
        about.DevPassword = "Dev#2026-key";
        // Once locked, even the right password gets the locked message.
        about.UnlockDeveloper.Execute(null);
        Assert.Equal(Texts.Format("Dev.Locked", 5), about.DevError);
        // Opening the tools directly is refused as well, and the About page stays active.
        office.Workspace.OpenDeveloperTools();
        Assert.Equal("about", office.Workspace.ActiveDocument.Page);
    }
}
