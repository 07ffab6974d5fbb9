/*
 * Checks two things. First, an expense invoice saved from its page moves the expense, input-tax
 * and treasury balances by the amounts typed and shows in the expense register. Second, the update
 * service reads only a manifest signed by a key it was given, takes the version and cloud address
 * from it, and refuses a download whose bytes do not hash to the manifest's value.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using PublishingERP.Domain;
using PublishingERP.Presentation;

namespace PublishingERP.Tests;

/// <summary>The expense invoice page, from the form to its register, and the update service.</summary>
public sealed class ScreensTests
{
    /// <summary>A new company with the demo book year in it, its administrator signed in.</summary>
    private static Office Company()
    {
        var office = new Office();
        DemoData.Populate(office.Session);
        return office;
    }

    [Fact]
    public void An_expense_invoice_saved_from_its_page_posts_to_its_accounts_and_is_listed()
    {
        using var office = Company();
        var ledger = office.Session.Kernel.Ledger;

        var form = office.Open<ExpenseInvoiceViewModel>("ExpenseInvoice");
        var account = form.Accounts[0].Value;
        // Cash is the form's default treasury account, and tax is the account the mapping resolves
        // for input tax.
        var (cash, tax) = (form.Treasury!.Value, office.Session.Kernel.Mapping.Resolve("Tax.Input"));
        var (expenseBefore, taxBefore, cashBefore) = (ledger.BalanceOf(account), ledger.BalanceOf(tax), ledger.BalanceOf(cash));
        form.Description = "إيجار المعرض";
        (form.Lines[0].Account, form.Lines[0].AmountText, form.TaxAmountText) = (form.Accounts[0], "500", "70");
        form.Save.Execute(null);
        Assert.Null(form.Error);

        Assert.Equal(500m, ledger.BalanceOf(account) - expenseBefore);
        Assert.Equal(70m, ledger.BalanceOf(tax) - taxBefore);
        // The treasury pays expense plus tax, 500 + 70, so its balance falls by 570, which is also
        // the register total.
        Assert.Equal(-570m, ledger.BalanceOf(cash) - cashBefore);
        var row = Assert.Single(office.Open<ExpenseRegisterViewModel>("ExpenseRegister").Rows, r => r.Description == "إيجار المعرض");
        Assert.Equal(Display.Money(570m, office.Session.Currency.Decimals), row.Total);
    }

    /// <summary>Serves one manifest and one file, as the update site does.</summary>
    private sealed class Site(string manifest, byte[] file) : IUpdateSource
    {
        public Uri ManifestUri { get; } = new("https://updates.example/latest.json");
        public Task<string> ReadManifestAsync(CancellationToken ct) => Task.FromResult(manifest);
        /// <summary>
        /// Writes the same bytes whatever URI is asked for and never reports progress.
        /// </summary>
        public Task DownloadAsync(Uri uri, Stream target, IProgress<long>? progress, CancellationToken ct) => target.WriteAsync(file, ct).AsTask();
    }

    [Fact]
    public async Task The_update_service_reports_a_newer_signed_version_and_refuses_an_installer_that_does_not_match()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var installer = Encoding.UTF8.GetBytes("not the installer the manifest names");
        // The payload is the base64 text of the manifest JSON, whose sha256 field of 64 'a'
        // characters is not the hash of the installer bytes.
        var payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(new JsonObject
        {
            ["version"] = "2.1.0", ["file"] = "Setup-2.1.0.exe", ["sha256"] = new string('a', 64), ["size"] = installer.Length,
            ["published"] = "2026-09-27", ["notes"] = new JsonArray("جديد"), ["cloud"] = "https://cloud2.example/",
        }.ToJsonString()));
        // The signature is ECDSA P-256 with SHA-256 over the ASCII of the base64 payload text
        // itself, not over the decoded JSON.
        var signed = new JsonObject
        {
            ["payload"] = payload,
            ["signature"] = Convert.ToBase64String(key.SignData(Encoding.ASCII.GetBytes(payload), HashAlgorithmName.SHA256)),
        }.ToJsonString();
        var folder = Path.Combine(Path.GetTempPath(), "erp-updates-" + Guid.NewGuid().ToString("N"));

        // A manifest signed by a key the program does not hold is not read at all.
        Assert.Null(await new UpdateService(new Site(signed, installer), new Version(2, 0, 5), folder, null).CheckAsync());

        // Given the public key as PEM, the service accepts the manifest and finds 2.1.0 newer than
        // the running 2.0.5.
        var updates = new UpdateService(new Site(signed, installer), new Version(2, 0, 5), folder, null, [key.ExportSubjectPublicKeyInfoPem()]);
        var update = await updates.CheckAsync();
        Assert.Equal(new Version(2, 1, 0), update!.Version);
        Assert.Equal(new Uri("https://cloud2.example/"), updates.LatestCloud);

        // The downloaded bytes fail the hash check, so the download throws and leaves no file in
        // the folder. The folder is then removed non-recursively, which works only because it is
        // empty.
        var refusal = await Assert.ThrowsAsync<DomainException>(() => updates.DownloadAsync(update));
        Assert.Equal(Texts.Get("Update.HashMismatch"), refusal.Message);
        Assert.Empty(Directory.GetFiles(folder));
        Directory.Delete(folder);
    }
}
