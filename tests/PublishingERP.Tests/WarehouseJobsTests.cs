using System.Diagnostics;
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Presentation;
using PublishingERP.Printing;

namespace PublishingERP.Tests;

/// <summary>
/// The warehouse face's jobs: the office (the sample company) posts the paper, and a second shell with the
/// warehouse face over the same database does the store's work on it, as a keeper meets it.
/// </summary>
public sealed class WarehouseJobsTests : IDisposable
{
    private const string Second = "ITM-ED-002";
    private readonly Office _office = new();
    private readonly string _folder = Directory.CreateTempSubdirectory("erp-wh-").FullName;
    private readonly PrintService _print;

    public WarehouseJobsTests()
    {
        DemoData.Populate(_office.Session);
        _print = new PrintService(new QuestPdfPrinter(), new FolderPrintOutput(_folder));
        // A second book with 200 copies at the main warehouse, so every job has more than one item.
        var s = _office.Session;
        s.Transaction.Run("Cards", () => s.MasterData.SaveItem(new StockItem(Second, "ديوان النثر", StockItemKind.Book,
            SalePrice: 90m, Isbn: "978-977-000-002-1")));
        s.Do(s.PurchaseOrders.OrderPurchase, new PurchaseOrder(s.Today, "SUP-PRESS", [new PurchaseOrderLine(Second, 200m, 40m)]));
    }

    public void Dispose()
    {
        _office.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>The warehouse face over the office's database, signed in.</summary>
    private ShellViewModel Store() => new(_office.Db.Admin, _office.Db.Name, new SystemClock(), Office.Options())
    {
        Face = "warehouse",
        Print = _print,
    };

    private static WorkspaceViewModel SignedIn(ShellViewModel shell, string user = "admin", string password = Office.Password)
    {
        shell.Start();
        return Office.SignIn(shell, user, password);
    }

    private static T Open<T>(WorkspaceViewModel workspace, string command) where T : class
    {
        workspace.Open(command);
        return Assert.IsType<T>(workspace.ActiveDocument?.Content);
    }

    private static string PdfText(string? pdf)
    {
        Assert.NotNull(pdf);
        using var p = Process.Start(new ProcessStartInfo("pdftotext", [pdf, "-"]) { RedirectStandardOutput = true })!;
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text;
    }

    /// <summary>Adds a user through the users page, as the administrator does.</summary>
    private void AddUser(string id, string preset, string? warehouse = null)
    {
        var users = _office.Open<UsersViewModel>("Users");
        users.New.Execute(null);
        (users.UserId, users.DisplayName, users.Password, users.PasswordConfirm) = (id, id, Office.Password, Office.Password);
        users.Preset = users.Presets.Single(p => p.Title == Texts.Get(preset));
        users.WarehouseId = warehouse!;
        users.Save.Execute(null);
        Assert.Null(users.Error);
    }

    [Fact]
    public void A_keeper_signs_in_to_the_warehouse_home_with_its_work_lists_and_a_sales_clerk_is_refused()
    {
        AddUser("clerk", "Role.Preset.Sales");
        AddUser("keeper", "Role.Preset.Warehouse", "WH-MAIN");

        var refused = Store();
        refused.Start();
        var login = Assert.IsType<LoginViewModel>(refused.Current);
        (login.UserId, login.Password) = ("clerk", Office.Password);
        login.Submit.Execute(null);
        Assert.Equal(Texts.Get("Wh.NotStorekeeper"), login.Error);
        Assert.IsType<LoginViewModel>(refused.Current);

        var store = SignedIn(Store(), "keeper");
        Assert.True(store.IsWarehouse);
        Assert.Equal("WH-MAIN", store.WarehouseScope);
        Assert.Equal("WhStock", store.SelectedTab.Id);
        var home = Assert.IsType<WarehouseHomeViewModel>(store.ActiveDocument?.Content);
        // The purchase order awaits its count, the consignment delivery its issue, the consignment return its inspection.
        Assert.Equal(["1", "1", "0", "1", "0"], home.Work.Select(w => w.Value));
        home.Work[1].Open.Execute(null);
        var issues = Assert.IsType<WhPendingIssuesViewModel>(store.ActiveDocument?.Content);
        Assert.Single(issues.Rows);
    }
}
