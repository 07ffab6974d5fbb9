/*
 * Drives the point-of-sale office pages through an Office shell, as a user would. Devices and
 * Settings each fill a page wrongly first, check the error text, then save valid values. The tests
 * reload the session and read the kernel's POS data to confirm what was saved. The shift test
 * opens a second shell with the "pos" face on the same database, rings up a sale at the till, then
 * starts a third shell to check the synced shift in the report.
 */
using PublishingERP.Application;
using PublishingERP.Domain;
using PublishingERP.Presentation;

namespace PublishingERP.Tests;

/// <summary>The point of sale as the office runs it: the tills' devices, their settings and the shifts they sync.</summary>
public sealed class PosBackOfficeJobsTests
{
    /// <summary>
    /// The warehouse given to the first device; the second device uses DemoData.BranchWarehouse.
    /// </summary>
    private const string Main = "WH-MAIN";

    /// <summary>Two devices saved on their card, and the card's answer to one without a warehouse.</summary>
    private static PosDeviceCardViewModel Devices(Office office)
    {
        // The first Save has no warehouse and is refused. The later count of two devices shows it
        // stored nothing.
        var card = office.Open<PosDeviceCardViewModel>("PosDevices");
        (card.Name, card.WarehouseId) = ("كاشير المعرض", null);
        card.Save.Execute(null);
        Assert.Equal(Texts.Get("Pos.Device.WarehouseRequired"), card.Error);
        card.WarehouseId = Main;
        card.Save.Execute(null);
        Assert.Null(card.Error);
        // New starts a second device on the same card. It is saved inactive, and its row must
        // still be listed as suspended.
        card.New.Execute(null);
        (card.Name, card.WarehouseId, card.IsActive) = ("كاشير الفرع", DemoData.BranchWarehouse, false);
        card.Save.Execute(null);
        Assert.Null(card.Error);
        return card;
    }

    private static PosSettingsViewModel Settings(Office office)
    {
        var page = office.Open<PosSettingsViewModel>("PosSettings");
        // Saving with nothing chosen is refused for the missing receipt width.
        page.Save.Execute(null);
        Assert.Equal(Texts.Get("Pos.Settings.WidthRequired"), page.Error);
        (page.Width80, page.Inclusive, page.Tax, page.DiscountLimitText) = (true, true, TaxCategory.Standard, "abc");
        page.Save.Execute(null);
        Assert.Equal(Texts.Get("Pos.Settings.LimitInvalid"), page.Error);
        // A limit of "10" is accepted; after a reload the settings read back as width 80,
        // inclusive, Standard tax, limit 10.
        page.DiscountLimitText = "10";
        page.Save.Execute(null);
        Assert.Null(page.Error);
        return page;
    }

    [Fact]
    public void Pos_devices_save_with_their_warehouse_and_treasury_and_a_suspended_one_stays_listed()
    {
        using var office = new Office();
        // Supplies the branch warehouse and the sample book that the devices and the till use.
        DemoData.Populate(office.Session);
        var card = Devices(office);

        office.Session.Reload();
        // Sorts by id so that the main-warehouse device comes first, as the assertions expect.
        var devices = office.Session.Kernel.Pos.Devices.OrderBy(d => d.Id, StringComparer.Ordinal).ToList();
        Assert.Equal(2, devices.Count);
        Assert.Equal((Main, true), (devices[0].WarehouseId, devices[0].IsActive));
        // The card never sets a treasury account, yet the saved device has one.
        Assert.False(string.IsNullOrEmpty(devices[0].TreasuryAccount));
        Assert.Equal((DemoData.BranchWarehouse, false), (devices[1].WarehouseId, devices[1].IsActive));
        Assert.Equal(Texts.Get("Pos.Device.Suspended"), card.Rows.Single(r => r.Code == devices[1].Id).State);
    }

    [Fact]
    public void Pos_settings_save_the_receipt_width_prices_tax_and_the_cashier_discount_limit()
    {
        using var office = new Office();
        var page = Settings(office);

        // After a good save the page reports no state.
        Assert.False(page.HasState);
        office.Session.Reload();
        Assert.Equal(new PosSettings(80, true, TaxCategory.Standard, 10m), office.Session.Kernel.Pos.Settings);
    }

    [Fact]
    public void A_shift_opened_and_synced_at_the_till_shows_in_the_pos_shifts_report()
    {
        using var office = new Office();
        DemoData.Populate(office.Session);
        Devices(office);
        Settings(office);
        var report = office.Open<PosShiftsViewModel>("PosShifts");
        // No shift exists yet, so the report starts empty.
        Assert.Empty(report.Rows);

        // A separate shell with the "pos" face on the same database. Signing in there lands on the
        // till, not on a workspace.
        var pos = new ShellViewModel(office.Db.Admin, office.Db.Name, new SystemClock(), Office.Options()) { Face = "pos" };
        pos.Start();
        var login = Assert.IsType<LoginViewModel>(pos.Current);
        (login.UserId, login.Password) = ("admin", Office.Password);
        login.Submit.Execute(null);
        var till = Assert.IsType<PosTerminalViewModel>(pos.Current);
        // The device is chosen before the shift opens, with an opening cash of 200.
        till.ChooseDevice.Execute(null);
        till.OpeningText = "200";
        till.OpenShift.Execute(null);
        Assert.Null(till.Error);
        var isbn = office.Session.Kernel.Inventory.FindItem(DemoData.BookItem)!.Isbn!;
        // An unknown code leaves an error naming the scanned text.
        till.ScanText = "0000";
        till.Scan.Execute(null);
        Assert.Equal(Texts.Format("Pos.Terminal.NotFound", Display.Isolate("0000")), till.Error);
        // The book's ISBN is scanned twice, which gives one receipt line with a quantity of 2.
        foreach (var _ in new[] { 1, 2 }) { till.ScanText = isbn; till.Scan.Execute(null); }
        till.PayCash.Execute(null);
        till.ConfirmPay.Execute(null);
        Assert.Null(till.Error);

        // The office program started afterwards loads what the till synced.
        var later = new ShellViewModel(office.Db.Admin, office.Db.Name, new SystemClock(), Office.Options());
        later.Start();
        var workspace = Office.SignIn(later);
        workspace.Open("PosShifts");
        var row = Assert.Single(Assert.IsType<PosShiftsViewModel>(workspace.ActiveDocument?.Content).Rows);
        // The shift belongs to the first device, "كاشير المعرض", with cashier admin and one sale.
        Assert.Equal(("كاشير المعرض", "admin", "1"), (row.Device, row.Cashier, row.Sales));
        // The shift is never closed, so it still shows as open.
        Assert.Equal(Texts.Get("Pos.Shift.Open"), row.State);
        var receipt = Assert.Single(later.Session!.Kernel.Pos.Receipts);
        Assert.Equal(2m, receipt.Lines.Single().Quantity);
        // The expected cash is the opening 200 plus the cash taken on the receipt, formatted to
        // the currency's decimals.
        Assert.Equal(Display.Money(200m + receipt.Cash, office.Session.Currency.Decimals), row.Expected);
    }
}
