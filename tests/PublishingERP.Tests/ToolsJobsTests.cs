/*
 * Drives the company, print, numbering, users, activity, options, backup, import, export, reports,
 * home, About and help pages by setting their bound properties and executing their commands. Each
 * test then checks the page's Info or Error text against the state left in the session's kernel,
 * the shell's options, the database server or the temp folder. xUnit builds a new instance for
 * every test, so each test gets its own office and folder, and Dispose releases both. Sell posts a
 * one-line sale, and Run calls an external command-line tool so its output can be checked against
 * a generated PDF. The second class repeats backup and restore with the shell switched to its
 * restricted app role, and drops every restored database it records.
 */
using System.Diagnostics;
using PublishingERP.Persistence;
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Presentation;
using PublishingERP.Printing;

namespace PublishingERP.Tests;

/// <summary>
/// The company, users and tools pages, each opened from the ribbon of a signed-in office over its own
/// database: company card, print setup, numbering, users, activity, options, backup, import, export,
/// the reports centre, home, About with the developer gate, and help.
/// </summary>
public sealed class ToolsJobsTests : IDisposable
{
    /// <summary>
    /// One signed-in office per test, since xUnit creates the class anew for each test method.
    /// </summary>
    private readonly Office _office = new();
    /// <summary>
    /// Receives print output, logos, backups, import files and exports, and the Options test makes
    /// subfolders here too.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("erp-tools-").FullName;

    public void Dispose()
    {
        _office.Dispose();
        // Recursive, because the folder is never empty by the end and may hold subfolders.
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Posts a cash or credit sale of one DemoData book line at 150 each, to CUS-001 from WH-MAIN
    /// and dated the session's Today. It returns the posted document, the first item of Do's tuple.
    /// Every caller runs DemoData.Populate first.
    /// </summary>
    private Document Sell(decimal quantity, SalePayment payment = SalePayment.Cash)
    {
        var s = _office.Session;
        return s.Do(s.Sales.Sell, new SalesInvoice(s.Today, payment, "CUS-001", "WH-MAIN",
            [new SalesLine(DemoData.BookItem, quantity, 150m, 0m, TaxCategory.Standard)])).Item1;
    }

    private static string Run(string tool, params string[] args)
    {
        // The arguments go in as a list, so a path containing spaces stays one argument. Only
        // standard output is redirected, and the tool must be on PATH.
        using var p = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true })!;
        // Reading to the end before WaitForExit keeps a child that fills the pipe buffer from
        // blocking both processes.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    [Fact]
    public void The_company_card_saves_its_fields_into_the_profile_and_undo_brings_back_what_was_stored()
    {
        var company = _office.Open<CompanyInfoViewModel>("CompanyInfo");
        (company.Name, company.EnglishName, company.TaxNumber, company.Phone, company.Address) =
            ("دار الأفق", "Horizon House", "100-200-300", "0223456789", "القاهرة");
        // The preview follows the unsaved fields.
        Assert.Contains("100-200-300", company.PreviewText);
        company.Save.Execute(null);

        Assert.Equal(Texts.Format("Company.Saved", "دار الأفق"), company.Info);
        var p = _office.Session.Kernel.Profile;
        Assert.Equal(("دار الأفق", "Horizon House", "100-200-300", "0223456789", "القاهرة"),
            (p.Name, p.EnglishName, p.TaxNumber, p.Phone, p.Address));

        // Undo restores what was last stored (the saved 0223456789), not the value typed a moment
        // ago.
        company.Phone = "999";
        company.Undo.Execute(null);
        Assert.Equal("0223456789", company.Phone);

        // A malformed address is refused and the stored profile stays.
        (company.Name, company.Email) = ("دار أخرى", "sales.example");
        // The address has no @ and is refused. Neither the new name nor the email reaches the
        // kernel, so the refusal is all or nothing.
        company.Save.Execute(null);
        Assert.Equal("البريد الإلكتروني غير صالح: «sales.example».", company.Error);
        Assert.Equal(("دار الأفق", null), (_office.Session.Kernel.CompanyName, _office.Session.Kernel.Profile.Email));
    }

    [Fact]
    public void Print_setup_saves_template_colour_logo_and_footer_and_the_sample_prints_them()
    {
        var print = new PrintService(new QuestPdfPrinter(), new FolderPrintOutput(_folder));
        // Set on both shell and session, so a print from either lands as a PDF in the temp folder.
        _office.Shell.Print = _office.Session.Print = print;
        var logo = Path.Combine(_folder, "logo.png");
        // A first setup page is opened only to borrow a real template image as the logo file, so
        // pdfimages later finds an image. The page edited below is a second one.
        File.WriteAllBytes(logo, _office.Open<PrintSetupViewModel>("PrintSetup").Templates[0].Image!);

        var setup = _office.Open<PrintSetupViewModel>("PrintSetup");
        var before = setup.PreviewImage;
        setup.Template = "modern";
        setup.ColorText = "#7A1F2B";
        setup.FooterText = "شكرًا لتعاملكم";
        // Template, colour and footer changes redraw the preview before any save.
        Assert.NotEqual(before, setup.PreviewImage);
        Assert.All(setup.Templates, t => Assert.NotNull(t.Image));

        // Replaces the file dialog.
        setup.PickFile = () => logo;
        setup.ChooseLogo.Execute(null);
        Assert.True(setup.HasLogo);
        setup.Save.Execute(null);
        Assert.Equal(Texts.Get("PrintSetup.Saved"), setup.Info);
        var p = _office.Session.Kernel.Profile;
        Assert.Equal(("modern", "#7A1F2B", "شكرًا لتعاملكم"), (p.PrintStyle.Template, p.PrintStyle.Color, p.PrintFooter));
        // The profile holds the logo as base64, byte for byte the chosen file.
        Assert.Equal(File.ReadAllBytes(logo), Convert.FromBase64String(p.Logo!));

        setup.PrintSample.Execute(null);
        Assert.Null(setup.Error);
        // Exactly one PDF, because logo.png does not match the pattern.
        var sample = Assert.Single(Directory.GetFiles(_folder, "*.pdf"));
        // With "-" as output, pdftotext writes the text to stdout, and a word of the footer must
        // be in it.
        Assert.Contains("تعاملكم", Run("pdftotext", sample, "-"));
        // The listing starts with two header lines, so index 2 is the first image's row, whose
        // type column reads "image".
        Assert.Contains("image", Run("pdfimages", "-list", sample).Split('\n')[2]);

        // A logo over 400 KB is refused; the stored one stays.
        var big = Path.Combine(_folder, "big.png");
        // 400 × 1024 + 1 = 409,601 bytes, one byte over the limit that the error names as 400.
        File.WriteAllBytes(big, new byte[400 * 1024 + 1]);
        setup.PickFile = () => big;
        setup.ChooseLogo.Execute(null);
        Assert.Equal(Texts.Format("PrintSetup.LogoTooBig", 400), setup.Error);
        // The refused file does not replace the logo already held by the page.
        Assert.Equal(File.ReadAllBytes(logo), setup.LogoImage);

        setup.Reset.Execute(null);
        Assert.Equal(PrintStyle.Default.Template, setup.Template);
    }

    [Fact]
    public void A_numbering_pattern_shows_its_sample_a_bad_one_is_refused_and_the_next_invoice_follows_the_new_one()
    {
        DemoData.Populate(_office.Session);
        var first = Sell(1);
        var patterns = _office.Open<NumberingPatternsViewModel>("DocumentPatterns");
        // Selecting a document type shows its own sample.
        patterns.Selected = patterns.Rows.Single(r => r.Code == first.Type.Code);
        Assert.Equal(patterns.Selected!.Sample, patterns.SampleText);

        patterns.TemplateText = "{P}-{Y}-{X}";
        // The unknown {X} token turns the sample into the error text. Saving then refuses with
        // that same text, and the stored pattern stays the default.
        Assert.Equal(ErrorText.Of("علامة غير معروفة في نمط الترقيم: {X}."), patterns.SampleText);
        patterns.Save.Execute(null);
        Assert.Equal(patterns.SampleText, patterns.Error);
        Assert.Equal(NumberPattern.Default, _office.Session.Numbering.PatternFor(first.Type.Code));

        patterns.TemplateText = "F{YY}/{NNNNN}";
        // Captured before saving, so the assertion at the end proves the sample predicts the next
        // real number.
        var sample = patterns.SampleText;
        patterns.Save.Execute(null);
        Assert.Null(patterns.Error);
        Assert.Equal("F{YY}/{NNNNN}", _office.Session.Numbering.PatternFor(first.Type.Code).Template);

        var next = Sell(2);
        Assert.Equal(sample, Display.Isolate(next.Number!));
        // Shape: F, two digits, a slash, then five digits.
        Assert.Matches(@"^F\d\d/\d{5}$", next.Number);
    }

    [Fact]
    public void An_accountant_made_with_the_preset_opens_only_its_pages_and_a_mismatched_confirmation_is_refused()
    {
        var users = _office.Open<UsersViewModel>("Users");
        (users.UserId, users.DisplayName, users.Password, users.PasswordConfirm) = ("omar", "عمر", "Omar#2026pass", "Omar#2026pas");
        users.Preset = users.Presets[0];
        users.Save.Execute(null);
        Assert.Equal(Texts.Get("Setup.PasswordMismatch"), users.Error);
        Assert.Null(_office.Session.Users.Find("omar"));

        users.PasswordConfirm = "Omar#2026pass";
        users.Save.Execute(null);
        Assert.Equal(Texts.Format("Users.Saved", "omar"), users.Info);
        Assert.Contains(users.Rows, r => r.UserId == "omar");
        // The saved account carries exactly the first preset's permissions.
        Assert.Equal(users.Presets[0].Permissions, _office.Session.Users.Find("omar")!.Permissions);

        // Edited with the password boxes left empty, the account keeps its password.
        users.New.Execute(null);
        users.Selected = users.Rows.Single(r => r.UserId == "omar");
        // Selecting an existing user leaves the password box empty and marks the row as not new.
        Assert.Equal(("", false), (users.Password, users.IsNew));
        users.DisplayName = "عمر خالد";
        // Saving with empty password boxes keeps the old password, which the sign-in below proves.
        users.Save.Execute(null);
        Assert.Equal("عمر خالد", _office.Session.Users.Find("omar")!.DisplayName);

        _office.Workspace.Open("SignOut");
        // Signing out first, then signing in as the new user, gives a workspace limited by that
        // user's permissions.
        var omar = Office.SignIn(_office.Shell, "omar", "Omar#2026pass");
        omar.Open("JournalVoucher");
        Assert.IsType<JournalVoucherViewModel>(omar.ActiveDocument.Content);
        foreach (var refused in new[] { "SalesInvoice", "Users", "CompanyInfo" })
        {
            // A page the user may not open leaves the active tab where it was, so the voucher
            // stays in front.
            omar.Open(refused);
            Assert.IsType<JournalVoucherViewModel>(omar.ActiveDocument.Content);
        }
    }

    [Fact]
    public void The_activity_log_lists_the_weeks_actions_newest_first_with_their_user_and_counts_refusals()
    {
        var options = _office.Open<OptionsViewModel>("Options");
        // Makes two log events, a VAT rate change and then a refused save with an empty company
        // name.
        options.VatRateText = "10";
        options.SaveCompany.Execute(null);
        var company = _office.Open<CompanyInfoViewModel>("CompanyInfo");
        company.Name = "";
        company.Save.Execute(null);

        var log = _office.Open<UserActivityViewModel>("UserActivity");
        var events = _office.Session.Kernel.Log.Events;
        Assert.Equal(events.Count, log.Rows.Count);
        // Newest first, so row 0 is the refusal and row 1 the VAT change. Column 1 holds the user
        // and column 2 the action.
        Assert.Equal(("admin", Texts.Get("Rep.Audit.Operation.Rejected")), (log.Rows[0][1], log.Rows[0][2]));
        Assert.Equal(Texts.Get("Rep.Audit.Company.VatRateChanged"), log.Rows[1][2]);
        // The summary arguments are the event count, the number of distinct users compared
        // case-insensitively, and one refusal.
        Assert.Equal(Texts.Format("Rep.Sum.Activity", events.Count,
            events.Select(e => e.Stamp.UserId).Distinct(StringComparer.OrdinalIgnoreCase).Count(), 1), log.Summary);

        // A period before the company began holds nothing.
        (log.FromText, log.ToText) = (Display.Date(new DateOnly(2000, 1, 1)), Display.Date(new DateOnly(2000, 1, 7)));
        log.Refresh.Execute(null);
        Assert.True(log.IsEmpty);
    }

    [Fact]
    public void Options_save_the_folders_and_open_after_print_and_the_company_vat_rate_and_bilingual_names()
    {
        var options = _office.Open<OptionsViewModel>("Options");
        var backup = Path.Combine(_folder, "backups");
        (options.BackupFolder, options.PrintFolder, options.ExportFolder, options.OpenAfterPrint) =
            (backup + " ", Path.Combine(_folder, "print"), "", true);
        options.Save.Execute(null);
        // The empty export folder refuses the whole save, and the backup folder stays at its
        // default, the temp path.
        Assert.Equal(Texts.Format("Options.FolderRequired", Texts.Get("Options.Export")), options.Error);
        Assert.Equal(Path.GetTempPath(), _office.Shell.Options.Current.BackupFolder);

        options.ExportFolder = Path.Combine(_folder, "export");
        options.Save.Execute(null);
        Assert.Equal(Texts.Get("Options.Saved"), options.Info);
        var saved = _office.Shell.Options.Current;
        // The trailing space is trimmed before storing.
        Assert.Equal((backup, true), (saved.BackupFolder, saved.OpenAfterPrint));
        // Saving creates a folder that does not exist yet.
        Assert.True(Directory.Exists(saved.ExportFolder));

        // The company VAT rate shows as 14 before any change.
        Assert.Equal("14", options.VatRateText);
        options.VatRateText = "100";
        options.SaveCompany.Execute(null);
        Assert.Equal(Texts.Get("Options.VatInvalid"), options.Error);
        (options.VatRateText, options.BilingualNames) = ("12.5", true);
        options.SaveCompany.Execute(null);
        Assert.Equal(Texts.Format("Options.VatSaved", Display.Isolate("12.5")) + " " + Texts.Get("Options.BilingualOn"), options.Info);
        Assert.Equal(0.125m, _office.Session.CompanySettings.VatRate);
        Assert.True(_office.Session.Kernel.Profile.BilingualNames);
    }

    [Fact]
    public void A_backup_goes_to_the_backup_folder_and_restores_into_a_new_database_that_opens()
    {
        DemoData.Populate(_office.Session);
        var backup = _office.Open<BackupViewModel>("Backup");
        backup.Folder = _folder;
        backup.Create.Execute(null);
        Assert.Null(backup.Error);
        // The file lands directly in the chosen folder, named after this database plus "_", and
        // the restore box is prefilled with it.
        Assert.Equal(Path.Combine(_folder, Path.GetFileName(backup.LastFile!)), backup.LastFile);
        Assert.StartsWith(_office.Db.Name + "_", Path.GetFileName(backup.LastFile));
        Assert.Equal(backup.LastFile, backup.RestoreFile);

        try
        {
            backup.Restore.Execute(null);
            Assert.Null(backup.Error);
            // The restored database is opened as a fresh session and holds as many ledger entries
            // as the live one.
            var restored = ErpSession.Open(_office.Db.Admin.StoreFor(backup.RestoredDatabase!), new SystemClock())!;
            Assert.Equal(_office.Session.Kernel.Ledger.Entries.Count, restored.Kernel.Ledger.Entries.Count);
            Assert.Equal(Texts.Format("Backup.Restored", backup.RestoredDatabase, restored.Kernel.Ledger.Entries.Count,
                restored.Kernel.Documents.All.Count), backup.Info);

            // A file that is no backup is refused with the tool's own reason.
            backup.RestoreFile = Path.Combine(_folder, "notes.backup");
            File.WriteAllText(backup.RestoreFile, "not a dump");
            // The restore target name comes from a stamp, which needs a new second to differ.
            Thread.Sleep(1000);     // a new stamp, so a new target name
            backup.Restore.Execute(null);
            // The error starts with the Backup.Failed text naming pg_restore, followed by the
            // tool's own message.
            Assert.StartsWith(Texts.Format("Backup.Failed", "pg_restore"), backup.Error);
        }
        finally
        {
            // The restore targets, the refused one's empty database too, all start with this database's name.
            var names = new List<string>();
            // Listing runs on the postgres maintenance database, because it searches pg_database
            // for databases other than this one.
            using (var c = new Npgsql.NpgsqlConnection(_office.Db.Server.ConnectionString("postgres")))
            {
                c.Open();
                using var cmd = new Npgsql.NpgsqlCommand("select datname from pg_database where datname like @p", c);
                // Passed as a parameter. The pattern matches every target named after this
                // database with "_restored_", including the empty one left by the refused file,
                // whether or not an assertion failed.
                cmd.Parameters.AddWithValue("p", _office.Db.Name + "_restored_%");
                using var r = cmd.ExecuteReader();
                while (r.Read()) names.Add(r.GetString(0));
            }
            foreach (var name in names) _office.Db.Admin.Drop(name);
        }
    }

    [Fact]
    public void Parties_and_items_are_previewed_from_a_delimited_file_then_imported_and_a_bad_line_is_reported()
    {
        var import = _office.Open<ImportViewModel>("Import");
        var file = Path.Combine(_folder, "cards.csv");
        // Comma-delimited with a header row and blank codes. The quoted address keeps its inner
        // semicolon as text.
        File.WriteAllText(file, "code,name,tax,phone,email,address\n,مكتبة النور,,0101,,طنطا\n,مكتبة الشروق,,0102,,\"أسيوط; شارع النيل\"\n");
        import.StatementPath = file;
        import.Preview.Execute(null);
        // With no target chosen, the import goes to customers, and both rows pass the preview.
        Assert.Equal(Texts.Format("Import.PreviewReady", 2, Texts.Get("Import.Target.Customer")), import.Summary);
        import.Import.Execute(null);
        // The two numbers after the target are 2 added and 0 rejected.
        Assert.Equal(Texts.Format("Import.Done", 2, Texts.Get("Import.Target.Customer"), 2, 0), import.Info);
        Assert.Equal(2, _office.Session.Kernel.Parties.All.Count(p => p.Roles.HasFlag(PartyRoles.Customer) && p.Name.StartsWith("مكتبة")));
        Assert.Equal("أسيوط; شارع النيل", _office.Session.Kernel.Parties.All.Single(p => p.Name == "مكتبة الشروق").Address);

        import.TargetKey = "Book";
        // Tab-delimited items: a blank code passes, while the given code XX-9 is rejected.
        File.WriteAllText(file, "code\tname\tunit\tprice\tisbn\n\tرواية الطريق\tنسخة\t120\t\nXX-9\tديوان\tنسخة\t80\t\n");
        import.Preview.Execute(null);
        Assert.True(import.HasRejected);
        Assert.Equal(Texts.Format("Import.PreviewRejected", 2, 1), import.Summary);
        import.Import.Execute(null);
        // Import refuses as long as the preview has any rejected line.
        Assert.Equal(Texts.Get("Import.RejectedFirst"), import.Error);

        File.WriteAllText(file, "\tرواية الطريق\tنسخة\t120\t\n\tديوان\tنسخة\tثمانون\t\n");
        import.Preview.Execute(null);
        Assert.Equal("السطر 2: سعر البيع غير مقروء «ثمانون».", import.Error);
        File.WriteAllText(file, ";رواية الطريق;نسخة;1,200;\n;ديوان;نسخة;12,5;\n");
        import.Preview.Execute(null);
        Assert.Equal("السطر 2: سعر البيع غير مقروء «12,5».", import.Error);

        // Only a fully clean file imports, and both items then exist.
        File.WriteAllText(file, "\tرواية الطريق\tنسخة\t120\t\n\tديوان\tنسخة\t80\t\n");
        import.Preview.Execute(null);
        import.Import.Execute(null);
        Assert.Null(import.Error);
        Assert.Equal(2, _office.Session.Kernel.Inventory.Items.Count(i => i.Name is "رواية الطريق" or "ديوان"));
    }

    [Fact]
    public void Each_kind_exports_to_a_csv_file_with_its_headers_and_rows()
    {
        DemoData.Populate(_office.Session);
        var export = _office.Open<ExportViewModel>("Export");
        export.Folder = _folder;
        foreach (var target in export.Targets)
        {
            export.Kind = target.Kind;
            export.Export.Execute(null);
            Assert.Null(export.Error);
            // One file per export kind, named after the kind and Today with its slashes turned
            // into dashes.
            var lines = File.ReadAllLines(export.LastFile!);
            Assert.Equal(target.Kind + "-" + Display.Date(_office.Session.Today).Replace('/', '-') + ".csv", Path.GetFileName(export.LastFile));
            // A leading byte-order mark is trimmed before the first header is matched.
            Assert.StartsWith(target.Headers[0], lines[0].TrimStart('\uFEFF'));
            // Demo data gives every kind at least one row under the header, and the kind names a
            // failure.
            Assert.True(lines.Length > 1, target.Kind.ToString());
        }

        export.Kind = ExportKind.JournalLines;
        // A two-day period in 2000, before any data, exports nothing and says so.
        export.FromText = Display.Date(new DateOnly(2000, 1, 1));
        export.ToText = Display.Date(new DateOnly(2000, 1, 2));
        export.Export.Execute(null);
        Assert.Equal(Texts.Get("Export.Nothing"), export.Error);
    }

    [Fact]
    public void The_reports_centre_opens_at_a_section_finds_by_search_and_keeps_favourites_in_the_settings()
    {
        _office.Workspace.Open("RepInventory");
        var hub = Assert.IsType<ReportsCenterViewModel>(_office.Workspace.ActiveDocument.Content);
        // Opening from the inventory command shows only the Inventory section.
        Assert.Equal("Inventory", Assert.Single(hub.Sections).Id);

        hub.Section = null;
        // Search matches the localized title, finding TrialBalance across all sections, and
        // gibberish sets HasNoMatch.
        hub.SearchText = Texts.Get("Cmd.TrialBalance");
        Assert.Contains(hub.Sections.SelectMany(s => s.Tiles), t => t.Id == "TrialBalance");
        hub.SearchText = "zzzzqqq";
        Assert.True(hub.HasNoMatch);
        hub.SearchText = "";

        var tiles = hub.Sections.SelectMany(s => s.Tiles).Where(t => t.CanOpen).Take(2).ToList();
        foreach (var t in tiles) t.ToggleFavorite.Execute(null);
        // Favourites are saved in the shell's options as tile ids joined by commas, in the order
        // they were toggled.
        Assert.Equal(string.Join(',', tiles.Select(t => t.Id)), _office.Shell.Options.Current.ReportFavorites);
        tiles[0].ToggleFavorite.Execute(null);
        // Toggling the first again removes it and leaves only the second.
        Assert.Equal(tiles[1].Id, _office.Shell.Options.Current.ReportFavorites);

        _office.Workspace.ActiveDocument.Close.Execute(null);
        _office.Workspace.Open("ReportsCenter");
        var again = Assert.IsType<ReportsCenterViewModel>(_office.Workspace.ActiveDocument.Content);
        // A newly opened centre reads its favourites back from the options.
        Assert.Equal(tiles[1].Id, Assert.Single(again.Favorites).Id);

        tiles[1].Open.Execute(null);
        // Opening a tile moves the workspace off the reports page.
        Assert.NotEqual("reports", _office.Workspace.ActiveDocument.Page);
    }

    [Fact]
    public void The_home_page_counts_the_months_sales_and_the_receivables_and_lists_the_invoices_after_postings()
    {
        // The home page is the first tab and starts with no invoices.
        Assert.True(Assert.IsType<DashboardViewModel>(_office.Workspace.Documents[0].Content).NoInvoices);
        DemoData.Populate(_office.Session);
        // Opening another page and going home builds a new dashboard, which the NotSame check
        // relies on.
        DashboardViewModel Home()
        {
            _office.Workspace.Open("CompanyInfo");
            _office.Workspace.GoHome.Execute(null);
            return Assert.IsType<DashboardViewModel>(_office.Workspace.ActiveDocument.Content);
        }
        // Invariant culture with Number style, so tile text such as "1,234.50" parses with its
        // grouping commas.
        static decimal Value(HomeTile tile) => decimal.Parse(tile.Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture);

        var before = Home();
        var a = Sell(2);
        var b = Sell(3, SalePayment.Credit);
        var home = Home();
        Assert.NotSame(before, home);
        // Tile 0 grows by (2 + 3) × 150 = 750 across the cash and credit sales, while tile 2 grows
        // by only the credit sale's total.
        Assert.Equal(Value(before.Tiles[0]) + 5 * 150m, Value(home.Tiles[0]));
        Assert.Equal(Value(before.Tiles[2]) + b.Total, Value(home.Tiles[2]));
        Assert.Contains(home.Invoices, i => i.Number.Contains(a.Number!));
        Assert.Contains(home.Invoices, i => i.Number.Contains(b.Number!));
        Assert.True(home.Balanced);
    }

    [Fact]
    public void About_shows_version_server_and_schema_and_the_developer_page_stays_behind_its_lock()
    {
        _office.Shell.ProgramVersion = new Version(2, 3);
        var about = _office.Open<AboutViewModel>("About");
        // Version(2, 3) alone prints "2.3", so the page formats three parts.
        Assert.Equal("2.3.0", about.VersionText);
        string Row(string key) => about.Rows.Single(r => r.Label == Texts.Get(key)).Value;
        Assert.Equal($"{_office.Db.Server.Host}:{_office.Db.Server.Port}", Row("About.Server"));
        Assert.Equal(_office.Db.Name, Row("About.Database"));
        Assert.Equal(_office.Db.Admin.SchemaVersion(_office.Db.Name).ToString(), Row("About.Schema"));
        // The contact mailto link is escaped, so it is unescaped before searching for the version.
        Assert.Contains("2.3.0", Uri.UnescapeDataString(about.ContactMailto));

        // No developer password is set on this device: any attempt is wrong and the page does not open.
        Assert.False(about.HasDeveloperMode);
        about.OpenDevPrompt.Execute(null);
        about.DevPassword = "guess";
        about.UnlockDeveloper.Execute(null);
        Assert.Equal(Texts.Get("Dev.Wrong"), about.DevError);
        // The gate still locked, asking for the developer tools leaves About in front.
        _office.Workspace.OpenDeveloperTools();
        Assert.Same(about, _office.Workspace.ActiveDocument.Content);

        // The page as the unlock would hand it over still refuses the reset while locked.
        var tools = new DeveloperToolsViewModel(_office.Shell, _office.Session, () => { });
        tools.Confirmation = _office.Session.Kernel.CompanyName;
        Assert.False(tools.CanReset);
        tools.Reset.Execute(null);
        Assert.Equal(Texts.Get("Dev.Wrong"), tools.Error);
        // A fresh session opened from the store still sees the same company, and no before-reset
        // backup file was written.
        Assert.Equal(_office.Session.Kernel.CompanyName, ErpSession.Open(_office.Db.Store, new SystemClock())!.Kernel.CompanyName);
        Assert.Empty(Directory.GetFiles(_office.Shell.BackupFolder, $"before-reset-{_office.Db.Name}_*"));
    }

    [Fact]
    public void Help_is_handed_to_the_shells_help_action_and_opens_no_tab()
    {
        var opened = 0;
        _office.Shell.OpenHelp = () => opened++;
        var tabs = _office.Workspace.Documents.Count;
        _office.Workspace.Open("Help");
        // The help action runs once and the number of tabs stays the same.
        Assert.Equal((1, tabs), (opened, _office.Workspace.Documents.Count));
    }
}

/// <summary>Backup and restore when the program works as its own restricted role, as App starts it.</summary>
[Collection("AppRole")]
public sealed class ToolsAppRoleJobsTests : IDisposable
{
    private readonly TestDatabase _db = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("erp-tools-").FullName;
    private readonly List<string> _restored = [];

    public void Dispose()
    {
        // Restored databases are dropped first, then the test database and its other names, then
        // the folder.
        foreach (var name in _restored) _db.Admin.Drop(name);
        _db.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Builds an admin for any server address, both the shell's own and the one AdminFor makes from
    /// the credentials typed on the page.
    /// </summary>
    private static DatabaseAdmin Admin(ServerAddress server) =>
        new(cs => new Npgsql.NpgsqlConnection(cs), server, null) { ClearPools = Npgsql.NpgsqlConnection.ClearAllPools };

    [Fact]
    public void The_app_role_backs_up_alone_and_restores_only_with_a_superuser_given_on_the_page()
    {
        var shell = new ShellViewModel(Admin(_db.Server), _db.Name, new SystemClock(), Office.Options())
            { AdminFor = Admin, AppRoleSaved = _ => { } };
        Office.SetUp(shell);
        // After SetUp, the shell's admin runs as the app role.
        Assert.True(shell.Admin.IsAppRole);
        var office = Office.SignIn(shell);
        office.Open("Backup");
        var backup = Assert.IsType<BackupViewModel>(office.ActiveDocument.Content);
        // Restoring needs superuser credentials from the page, though creating a backup does not.
        Assert.True(backup.NeedsServerAdmin);
        backup.Folder = _folder;
        backup.Create.Execute(null);
        Assert.Null(backup.Error);
        Assert.True(new FileInfo(backup.LastFile!).Length > 0);

        (backup.ServerUser, backup.ServerPassword) = (_db.Server.User, "not-the-password");
        backup.Restore.Execute(null);
        // 28P01 is PostgreSQL's invalid-password SQLSTATE, passed through in the error.
        Assert.StartsWith(Texts.Format("ServerAdmin.Failed", "28P01"), backup.Error);

        backup.ServerPassword = _db.Server.Password!;
        backup.Restore.Execute(null);
        // Recorded before the assertions, so Dispose drops it even when one fails.
        if (backup.RestoredDatabase is { } name) _restored.Add(name);
        Assert.Null(backup.Error);
        // The password box is cleared after use.
        Assert.Equal("", backup.ServerPassword);
        Assert.Equal(shell.Session!.Kernel.CompanyName,
            ErpSession.Open(_db.Admin.StoreFor(backup.RestoredDatabase!), new SystemClock())!.Kernel.CompanyName);
    }
}
