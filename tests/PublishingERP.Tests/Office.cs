using PublishingERP.Domain;
using PublishingERP.Presentation;
using PublishingERP.Printing;

namespace PublishingERP.Tests;

/// <summary>
/// The shell over a fresh database as a user meets it: the company set up through the first-run page and
/// its administrator signed in, behind the licence gate (Licensing left unset, as App leaves it with no key).
/// </summary>
public sealed class Office : IDisposable
{
    public const string Password = "Admin#2026pass";

    public Office(string country = "EG", string face = "main")
    {
        Db = new TestDatabase();
        Shell = new ShellViewModel(Db.Admin, Db.Name, new SystemClock(), Options()) { Face = face };
        SetUp(Shell, country);
        Workspace = SignIn(Shell);
    }

    public TestDatabase Db { get; }
    public ShellViewModel Shell { get; }
    public WorkspaceViewModel Workspace { get; }
    public ErpSession Session => Shell.Session!;

    public static MemoryOptions Options() => new(new LocalOptions(Path.GetTempPath(), Path.GetTempPath(), Path.GetTempPath(),
        false, Mode: "local", WarehouseMode: "local"));

    /// <summary>Fills the first-run page as a user would and creates the company.</summary>
    public static void SetUp(ShellViewModel shell, string country = "EG")
    {
        shell.Start();
        var setup = Assert.IsType<SetupViewModel>(shell.Current);
        setup.CompanyName = "دار الاختبار";
        setup.SelectCountry(country);
        setup.VatPercent = "14";
        setup.Capitalize = true;
        (setup.AdminUserId, setup.AdminDisplayName, setup.Password, setup.PasswordConfirm) = ("admin", "المدير", Password, Password);
        setup.Create.Execute(null);
        Assert.Null(setup.Error);
    }

    public static WorkspaceViewModel SignIn(ShellViewModel shell, string user = "admin", string password = Password)
    {
        var login = Assert.IsType<LoginViewModel>(shell.Current);
        (login.UserId, login.Password) = (user, password);
        login.Submit.Execute(null);
        Assert.Null(login.Error);
        return Assert.IsType<WorkspaceViewModel>(shell.Current);
    }

    /// <summary>Opens a page by its id, as the ribbon does, and hands back its view model.</summary>
    public T Open<T>(string pageId) where T : class
    {
        Workspace.Open(pageId);
        return Assert.IsType<T>(Workspace.ActiveDocument?.Content);
    }

    /// <summary>A folder of its own, removed on Dispose, that the shell's and the session's printing now writes into.</summary>
    public string PrintFolder { get; private set; } = "";

    /// <summary>Prints through the program's own printer into <see cref="PrintFolder"/>, as the desktop prints into its print folder.</summary>
    public string PrintIntoFolder()
    {
        PrintFolder = Directory.CreateTempSubdirectory("erp-print-").FullName;
        Shell.Print = Session.Print = new PrintService(new QuestPdfPrinter(), new FolderPrintOutput(PrintFolder));
        return PrintFolder;
    }

    public void Dispose()
    {
        Db.Dispose();
        if (PrintFolder.Length > 0) Directory.Delete(PrintFolder, true);
    }
}
