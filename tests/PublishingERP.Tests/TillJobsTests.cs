/*
 * Drives the point-of-sale till end to end against a real office database. Shop builds the office
 * data and the till configuration through the office's own view models. Till starts a
 * ShellViewModel with the "pos" face over the same database, signs in and returns the shell whose
 * Current is the terminal, and Sell scans codes into the cart. Each test walks the terminal
 * through its stages (device, open shift, sell, pay, return, close), then reloads the office
 * session to read shifts, ledger balances and stock back. Dispose restores Arabic because the
 * language setting is global.
 */
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Presentation;

namespace PublishingERP.Tests;

/// <summary>
/// The point-of-sale till: a second shell with the "pos" face over the office's database, signed in, showing the
/// terminal; the office sets up its receipt profile and a device on its own pages and reads the shifts back.
/// The till switches the language, which is global, so the class joins the collection that runs alone.
/// </summary>
[Collection("AppRole")]
public sealed class TillJobsTests : IDisposable
{
    /// <summary>
    /// xUnit disposes each test instance, so a test that leaves the language on English, as the
    /// settings test does, does not leak that setting into later tests.
    /// </summary>
    public void Dispose() => Texts.SetLanguage(Texts.Arabic);

    /// <summary>
    /// Book is the demo book item, and Main is the warehouse the device sells from.
    /// </summary>
    private const string Book = DemoData.BookItem, Main = "WH-MAIN";

    /// <summary>
    /// The office with the demo book, a notebook made on its card and bought in, the receipt profile (80 mm,
    /// prices with tax) and a device on the main warehouse that takes cards on a second treasury account.
    /// </summary>
    private static (Office Office, string Item, string Device) Shop()
    {
        // Populates the demo data, then creates a notebook item on its item card so the tests have
        // a second, cheaper item.
        var office = new Office();
        var s = office.Session;
        DemoData.Populate(s);
        var card = office.Open<ItemCardViewModel>("ItemCard");
        (card.IsOther, card.Name, card.PriceText, card.Isbn) = (true, "دفتر ملاحظات", "40", "6221234567891");
        card.Save.Execute(null);
        Assert.Null(card.Error);
        // A credit purchase from SUP-PRESS into Main puts the new notebook in stock before the
        // till sells it.
        SessionCommands.Do(s, s.Purchases.Buy, new PurchaseInvoice(s.Today, PurchasePayment.Credit, "SUP-PRESS", Main,
            [new PurchaseLine(card.Code, 60, 15)]));

        var settings = office.Open<PosSettingsViewModel>("PosSettings");
        (settings.Width80, settings.Inclusive, settings.Tax) = (true, true, TaxCategory.Standard);
        settings.Save.Execute(null);
        Assert.Null(settings.Error);
        var device = office.Open<PosDeviceCardViewModel>("PosDevices");
        (device.Name, device.WarehouseId) = ("الكاشير الأول", Main);
        // Takes the first real option that differs from the device's treasury account, so card
        // takings and cash post to separate accounts.
        device.CardAccount = device.Cards.First(c => c.Value != null && c.Value != device.TreasuryAccount).Value;
        device.Save.Execute(null);
        Assert.Null(device.Error);
        return (office, card.Code, device.Code);
    }

    /// <summary>The till as the desktop starts it with the pos face: over the office's database and a store of its own.</summary>
    private static ShellViewModel Till(Office office, IPosStore store, List<PosPrintout> printed, UpdateService? updates = null,
        string user = "admin", string password = Office.Password)
    {
        // Builds the shell on the office's admin and database name, the same way the desktop does.
        // PrintPosReceipt collects printouts in the list instead of printing them.
        var shell = new ShellViewModel(office.Db.Admin, office.Db.Name, new SystemClock(), Office.Options())
            { Face = "pos", PosStore = store, PrintPosReceipt = printed.Add, Updates = updates };
        shell.Start();
        // Start must show the login screen first, and a successful submit then replaces Current
        // with the terminal.
        var login = Assert.IsType<LoginViewModel>(shell.Current);
        (login.UserId, login.Password) = (user, password);
        login.Submit.Execute(null);
        Assert.Null(login.Error);
        return shell;
    }

    /// <summary>
    /// Scans each code separately and stops at the first error through the assertion.
    /// </summary>
    private static void Sell(PosTerminalViewModel till, params string[] codes)
    {
        foreach (var code in codes)
        {
            till.ScanText = code;
            till.Scan.Execute(null);
            Assert.Null(till.Error);
        }
    }

    [Fact]
    public void A_shift_sells_holds_returns_closes_and_reaches_the_office_shifts_and_ledger()
    {
        var (office, item, deviceId) = Shop();
        using var _ = office;
        var s = office.Session;
        // Stock levels are captured before the shift so the final check can compare by difference.
        var (books, notebooks) = (s.Kernel.Inventory.QuantityAt(Book, Main), s.Kernel.Inventory.QuantityAt(item, Main));
        var printed = new List<PosPrintout>();
        var till = Assert.IsType<PosTerminalViewModel>(Till(office, new MemoryPosStore(), printed).Current);
        // A fresh till begins by choosing a device, and a shift opens only after that.
        Assert.True(till.IsDeviceStage);
        till.SelectedDevice = deviceId;
        till.ChooseDevice.Execute(null);
        till.OpeningText = "500";
        till.OpenShift.Execute(null);
        Assert.True(till.IsSellStage);

        // An unknown code leaves the cart unchanged and reports the code inside the NotFound
        // message.
        till.ScanText = "0000000000000";
        till.Scan.Execute(null);
        Assert.Equal(Texts.Format("Pos.Terminal.NotFound", Display.Isolate("0000000000000")), till.Error);
        // The book is scanned by its hyphenated ISBN and the notebook by its item code.
        Sell(till, "978-977-000-001-4", item);
        // Plus raises the first line to two books. A 10% discount on the 40 notebook makes it 36,
        // so the total is 2 × 150 + 36 = 336.
        till.Cart[0].Plus.Execute(null);
        till.Cart[1].PercentText = "10";
        till.Cart[1].SetDiscount.Execute(null);
        Assert.Equal(2 * 150m + 36m, till.Total);

        // Cash: 400 handed over for 336.
        till.PayCash.Execute(null);
        till.TenderedText = "400";
        // Change is 400 − 336 = 64.
        Assert.Equal(Display.Money(64m, 2), till.ChangeText);
        till.ConfirmPay.Execute(null);
        var cash = till.Receipts[^1];
        Assert.Equal((336m, 0m), (cash.Cash, cash.Card));
        // The printout carries the receipt number as a barcode line and a cash line for the amount
        // paid.
        var lines = printed[^1].Lines;
        Assert.Contains(lines, l => l.Barcode && l.Text == cash.Number);
        Assert.Contains(lines, l => l.Text == Texts.Get("Pos.Print.Cash") && l.Amount == Display.Money(336m, 2));

        // A sale held while another customer pays, then resumed and paid partly by card.
        Sell(till, item, item);
        till.HoldSale.Execute(null);
        Assert.Equal((0, 1), (till.Cart.Count, till.HeldCount));
        Sell(till, Book);
        till.PayCash.Execute(null);
        till.ConfirmPay.Execute(null);
        till.ResumeSale.Execute(null);
        Assert.Equal(2m, Assert.Single(till.Cart).Quantity);
        till.PayCash.Execute(null);
        (till.CardPartText, till.TenderedText) = ("50", "30");
        till.ConfirmPay.Execute(null);
        var split = till.Receipts[^1];
        Assert.Equal((30m, 50m), (split.Cash, split.Card));
        Assert.Contains(printed[^1].Lines, l => l.Text == Texts.Get("Pos.Print.Card") && l.Amount == Display.Money(50m, 2));

        // One of the two books of the first receipt comes back, paid out of the drawer.
        till.StartReturn.Execute(null);
        till.ReturnNumber = cash.Number;
        till.FindReturn.Execute(null);
        var row = till.ReturnLines.Single(l => l.Sold.ItemId == Book);
        // Only 2 books were sold on that receipt, so 3 is refused with a message that names the
        // item and the quantity left.
        row.QuantityText = "3";
        till.ConfirmReturn.Execute(null);
        Assert.Equal(Texts.Format("Pos.Terminal.ReturnQuantity", row.Name, row.LeftText), till.Error);
        row.QuantityText = "1";
        till.ConfirmReturn.Execute(null);
        Assert.Null(till.Error);
        Assert.Equal((PosReceiptKind.Return, 150m), (till.Receipts[^1].Kind, till.Receipts[^1].Cash));

        // The drawer: 500 + 336 + 150 + 30 − 150 = 866 expected; 860 counted is 6 short.
        till.StartClose.Execute(null);
        till.CloseShift.Execute(null);
        Assert.Equal(Texts.Get("Pos.Terminal.CountedInvalid"), till.Error);
        till.CountedText = "860";
        var drawerBefore = s.Kernel.Ledger.BalanceOf(s.Kernel.Pos.FindDevice(deviceId)!.TreasuryAccount);
        till.CloseShift.Execute(null);
        Assert.Null(till.Error);
        Assert.True(till.IsOpenStage);

        // Reload lets the office session see what the till wrote.
        s.Reload();
        var shift = Assert.Single(office.Open<PosShiftsViewModel>("PosShifts").Rows);
        // The shift shows 3 sales and 1 return. Net cash is 336 + 150 + 30 − 150 = 366, card
        // takings are 50, and the difference is 860 − 866 = −6.
        Assert.Equal(("3", "1", Display.Money(366m, 2), Display.Money(50m, 2), Display.Money(-6m, 2)),
            (shift.Sales, shift.Returns, shift.Cash, shift.Card, shift.Difference));
        Assert.NotEqual("", shift.Invoice);
        var device = s.Kernel.Pos.FindDevice(deviceId)!;
        Assert.Equal(360m, s.Kernel.Ledger.BalanceOf(device.TreasuryAccount) - drawerBefore);
        // Books go down 2 + 1 − 1 = 2, and notebooks go down 1 + 2 = 3.
        Assert.Equal((books - 2, notebooks - 3), (s.Kernel.Inventory.QuantityAt(Book, Main), s.Kernel.Inventory.QuantityAt(item, Main)));
    }

    [Fact]
    public void The_till_comes_back_after_a_restart_with_its_shift_receipts_and_held_sale()
    {
        var (office, item, deviceId) = Shop();
        using var _ = office;
        // The same store is handed to both shells, which is how this test simulates a restart.
        var store = new MemoryPosStore();
        var till = Assert.IsType<PosTerminalViewModel>(Till(office, store, []).Current);
        till.SelectedDevice = deviceId;
        till.ChooseDevice.Execute(null);
        // A negative opening float is refused, and so is paying with an empty cart.
        till.OpeningText = "-5";
        till.OpenShift.Execute(null);
        Assert.Equal(Texts.Get("Pos.Terminal.OpeningInvalid"), till.Error);
        till.OpeningText = "200";
        till.OpenShift.Execute(null);
        till.PayCash.Execute(null);
        Assert.Equal(Texts.Get("Pos.Terminal.EmptyCart"), till.Error);
        Sell(till, Book);
        till.PayCash.Execute(null);
        till.ConfirmPay.Execute(null);
        Sell(till, item, item);
        till.HoldSale.Execute(null);

        var printed = new List<PosPrintout>();
        // The second shell reopens straight into selling, with the same shift, its one receipt and
        // its one held sale.
        var again = Assert.IsType<PosTerminalViewModel>(Till(office, store, printed).Current);
        Assert.NotSame(till, again);
        Assert.True(again.IsSellStage);
        Assert.Equal((till.Shift, 1, 1), (again.Shift, again.Receipts.Count, again.HeldCount));
        again.ResumeSale.Execute(null);
        again.PayCash.Execute(null);
        again.ConfirmPay.Execute(null);
        // Receipt numbers carry on across the restart, so the held sale becomes receipt 000002.
        Assert.Equal($"{deviceId}-000002", again.Receipts[^1].Number);
        // The printed list belongs to the second shell only, so it holds just this receipt.
        Assert.Contains(printed.Single().Lines, l => l.Barcode && l.Text == $"{deviceId}-000002");
        again.StartClose.Execute(null);
        // The counted cash is 200 opening + 150 book + 80 notebooks = 430.
        again.CountedText = "430";
        again.CloseShift.Execute(null);
        Assert.Equal((null, true), (again.Error, again.IsOpenStage));
    }

    [Fact]
    public void A_sale_of_a_closed_shift_comes_back_through_the_books_on_the_next_shift()
    {
        var (office, _, deviceId) = Shop();
        using var _ = office;
        var till = Assert.IsType<PosTerminalViewModel>(Till(office, new MemoryPosStore(), []).Current);
        till.SelectedDevice = deviceId;
        till.ChooseDevice.Execute(null);
        // The shift opens with no opening text entered. It sells two books, 300 in cash, and
        // closes with a count of 300.
        till.OpenShift.Execute(null);
        Sell(till, Book, Book);
        till.PayCash.Execute(null);
        till.ConfirmPay.Execute(null);
        var sale = till.Receipts[^1];
        till.StartClose.Execute(null);
        till.CountedText = "300";
        till.CloseShift.Execute(null);
        till.OpenShift.Execute(null);
        var s = office.Session;
        s.Reload();
        var (books, drawer) = (s.Kernel.Inventory.QuantityAt(Book, Main), s.Kernel.Ledger.BalanceOf(s.Kernel.Pos.FindDevice(deviceId)!.TreasuryAccount));

        till.StartReturn.Execute(null);
        till.ReturnNumber = sale.Number;
        till.FindReturn.Execute(null);
        // A receipt from a closed shift is flagged with its number and its local time, formatted
        // with the invariant culture.
        Assert.Equal(Texts.Format("Pos.Return.AfterClose", Display.Isolate(sale.Number),
            sale.AtUtc.ToLocalTime().ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture)), till.ReturnInfo);
        till.ReturnLines.Single().QuantityText = "1";
        till.ConfirmReturn.Execute(null);
        // The refund gets the next receipt number on this device and pays back 150.
        Assert.Equal(Texts.Format("Pos.Terminal.Returned", Display.Isolate($"{deviceId}-000002"), Display.Money(150m, 2)), till.Info);
        s.Reload();
        // The return posts at once, so after Reload stock is up 1 and the treasury is down 150.
        Assert.Equal((books + 1, drawer - 150), (s.Kernel.Inventory.QuantityAt(Book, Main),
            s.Kernel.Ledger.BalanceOf(s.Kernel.Pos.FindDevice(deviceId)!.TreasuryAccount)));
        till.StartReturn.Execute(null);
        till.ReturnNumber = sale.Number;
        till.FindReturn.Execute(null);
        // Looking the sale up again shows one book left to return.
        Assert.Equal(1m, till.ReturnLines.Single().Left);
    }

    [Fact]
    public void Only_a_cashier_signs_in_to_the_till_and_gives_no_more_discount_than_the_limit()
    {
        var (office, item, deviceId) = Shop();
        using var _ = office;
        var settings = office.Open<PosSettingsViewModel>("PosSettings");
        // Sets a 5% discount limit for cashiers.
        settings.DiscountLimitText = "5";
        settings.Save.Execute(null);
        var users = office.Open<UsersViewModel>("Users");
        // Creates two users who both have Sales, but only the first has UsePos.
        foreach (var (id, pos) in new[] { ("nour", true), ("omar", false) })
        {
            users.New.Execute(null);
            (users.UserId, users.DisplayName, users.Password, users.PasswordConfirm) = (id, id, "Till#2026pass", "Till#2026pass");
            users.Options.Single(o => o.Value == Permission.UsePos).IsChecked = pos;
            users.Options.Single(o => o.Value == Permission.Sales).IsChecked = true;
            users.Save.Execute(null);
            Assert.Null(users.Error);
        }

        var refused = new ShellViewModel(office.Db.Admin, office.Db.Name, new SystemClock(), Office.Options()) { Face = "pos" };
        refused.Start();
        var login = Assert.IsType<LoginViewModel>(refused.Current);
        (login.UserId, login.Password) = ("omar", "Till#2026pass");
        login.Submit.Execute(null);
        // The user without UsePos is refused at the till's login with NotCashier.
        Assert.Equal(Texts.Get("Pos.NotCashier"), login.Error);

        var till = Assert.IsType<PosTerminalViewModel>(Till(office, new MemoryPosStore(), [], null, "nour", "Till#2026pass").Current);
        // CanChangeDevice is false for this cashier.
        Assert.False(till.CanChangeDevice);
        till.SelectedDevice = deviceId;
        till.ChooseDevice.Execute(null);
        till.OpenShift.Execute(null);
        Sell(till, item, item);
        var line = Assert.Single(till.Cart);
        line.PercentText = "10";
        line.SetDiscount.Execute(null);
        // A 10% discount is over the 5% limit, and the message names the limit.
        Assert.Equal(Texts.Format("Pos.Terminal.DiscountLimit", "5"), till.Error);
        line.PercentText = "5";
        line.SetDiscount.Execute(null);
        // Two notebooks at 40 less 5% come to 76.
        Assert.Equal(76m, till.Total);
        till.PayCash.Execute(null);
        till.CardPartText = "90";
        till.ConfirmPay.Execute(null);
        // A card part of 90 is more than the total of 76, so the payment is refused and no receipt
        // is made.
        Assert.Equal(Texts.Get("Pos.Terminal.CardPartInvalid"), till.Error);
        Assert.Empty(till.Receipts);
    }

    /// <summary>Serves a manifest announcing a newer build of the till.</summary>
    private sealed class Site(string manifest) : IUpdateSource
    {
        /// <summary>
        /// The download does nothing, since this test checks only the announcement.
        /// </summary>
        public Uri ManifestUri { get; } = new("https://updates.example/latest.json");
        public Task<string> ReadManifestAsync(CancellationToken ct) => Task.FromResult(manifest);
        public Task DownloadAsync(Uri uri, Stream target, IProgress<long>? progress, CancellationToken ct) => Task.CompletedTask;
    }

    [Fact]
    public void The_till_looks_for_its_own_update_and_switches_to_english_on_its_settings()
    {
        var (office, _, _) = Shop();
        using var __ = office;
        // The manifest lists a top-level build and a separate entry under "faces" for the pos
        // face.
        var manifest = """{"version":"2.1.0","file":"Setup-2.1.0.exe","sha256":"","size":1,"published":"2026-12-01","notes":["أسرع"],"faces":{"pos":{"file":"Pos-2.1.0.exe","sha256":"","size":1}}}""";
        var shell = Till(office, new MemoryPosStore(), [],
            new UpdateService(new Site(manifest), new Version(2, 0, 5), Path.GetTempPath(), "pos"));
        var till = Assert.IsType<PosTerminalViewModel>(shell.Current);
        var updates = till.Updates!;
        // The update check runs asynchronously, so the test waits up to ten seconds for HasUpdate.
        SpinWait.SpinUntil(() => updates.HasUpdate, TimeSpan.FromSeconds(10));
        Assert.Equal(Texts.Format("Update.Available", Display.Isolate("2.1.0"), Display.Date(new DateOnly(2026, 12, 1))), updates.Status);
        Assert.Equal(["أسرع"], updates.Notes);

        till.ShowSettings.Execute(null);
        // Switching the language rebuilds the terminal, so Current becomes a new English instance
        // that stays on the settings stage.
        till.SwitchLanguage.Execute(null);
        var english = Assert.IsType<PosTerminalViewModel>(shell.Current);
        Assert.NotSame(till, english);
        Assert.True(english.IsSettingsStage);
        Assert.Equal((Texts.English, "English", "Arabic"), (Texts.Language, english.LanguageText, english.OtherLanguageText));
        // The choice is stored on the signed-in user as "en".
        Assert.Equal("en", shell.Session!.Users.Find("admin")!.Language);
    }
}
