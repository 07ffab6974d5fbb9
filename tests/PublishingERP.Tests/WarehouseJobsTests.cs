/*
 * Runs the storekeeper's jobs across two shells on one database. The office session from Office,
 * loaded with the sample company, creates the paper; a shell built by Store with the warehouse
 * face signs in and works it; and the office session is reloaded to see the results. The
 * constructor adds a second book with 200 copies in WH-MAIN and a purchase order of both books, so
 * every job has two items. Printed PDFs go to a temp folder and are read back as text with the
 * external pdftotext tool. A scan may be an item's ISBN or its code.
 */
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
    /// <summary>
    /// Code of the second book, added in the constructor.
    /// </summary>
    private const string Second = "ITM-ED-002";
    private readonly Office _office = new();
    /// <summary>
    /// Temp folder for the printed PDFs, deleted in Dispose.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("erp-wh-").FullName;
    private readonly PrintService _print;

    public WarehouseJobsTests()
    {
        DemoData.Populate(_office.Session);
        // Every warehouse shell shares this print service, so its PDFs land in the test's folder.
        _print = new PrintService(new QuestPdfPrinter(), new FolderPrintOutput(_folder));
        // A second book with 200 copies bought into the main warehouse, so every job has more than one item,
        // and a purchase order of both books waiting at the store.
        var s = _office.Session;
        // The item card must exist before the purchase that brings 200 copies of it into WH-MAIN.
        s.Transaction.Run("Cards", () => s.MasterData.SaveItem(new StockItem(Second, "ديوان النثر", StockItemKind.Book,
            SalePrice: 90m, Isbn: "978-977-000-002-1")));
        s.Do(s.Purchases.Buy, new PurchaseInvoice(s.Today, PurchasePayment.Credit, "SUP-PRESS", "WH-MAIN",
            [new PurchaseLine(Second, 200m, 40m)]));
        // Orders 10 of the sample book and 5 of the second; with no receipt counted yet, the order
        // waits at the store.
        s.Do(s.PurchaseOrders.OrderPurchase, new PurchaseOrder(s.Today, "SUP-PRESS",
            [new PurchaseOrderLine(DemoData.BookItem, 10m, 60m), new PurchaseOrderLine(Second, 5m, 40m)]));
    }

    public void Dispose()
    {
        _office.Dispose();
        // Removes the folder together with every PDF printed into it.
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
        // Start must come before signing in; the keeper test shows that Start alone leaves the
        // shell on the login page.
        shell.Start();
        return Office.SignIn(shell, user, password);
    }

    private static T Open<T>(WorkspaceViewModel workspace, string command) where T : class
    {
        workspace.Open(command);
        // Fails unless opening the command made a page of type T active.
        return Assert.IsType<T>(workspace.ActiveDocument?.Content);
    }

    private static string PdfText(string? pdf)
    {
        Assert.NotNull(pdf);
        // Needs pdftotext on the path; the "-" argument sends the text to standard output, which
        // is read whole before waiting for the process to exit.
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
        // Presets are matched by their displayed title, so the preset argument is a text key.
        users.Preset = users.Presets.Single(p => p.Title == Texts.Get(preset));
        // Stays null when no warehouse is given; the ! only quiets the nullable check, so office
        // users are saved without a warehouse.
        users.WarehouseId = warehouse!;
        users.Save.Execute(null);
        Assert.Null(users.Error);
    }

    [Fact]
    public void A_keeper_signs_in_to_the_warehouse_home_with_its_work_lists_and_a_sales_clerk_is_refused()
    {
        // A sales clerk, and a keeper limited to WH-MAIN.
        AddUser("clerk", "Role.Preset.Sales");
        AddUser("keeper", "Role.Preset.Warehouse", "WH-MAIN");

        var refused = Store();
        refused.Start();
        var login = Assert.IsType<LoginViewModel>(refused.Current);
        (login.UserId, login.Password) = ("clerk", Office.Password);
        login.Submit.Execute(null);
        // A user without the warehouse preset is stopped at sign-in on the warehouse face and
        // stays on the login page.
        Assert.Equal(Texts.Get("Wh.NotStorekeeper"), login.Error);
        Assert.IsType<LoginViewModel>(refused.Current);

        var store = SignedIn(Store(), "keeper");
        Assert.True(store.IsWarehouse);
        // The keeper's warehouse becomes the shell's scope.
        Assert.Equal("WH-MAIN", store.WarehouseScope);
        Assert.Equal("WhStock", store.SelectedTab.Id);
        var home = Assert.IsType<WarehouseHomeViewModel>(store.ActiveDocument?.Content);
        // The purchase order awaits its count, the consignment delivery its issue, the consignment return its inspection.
        Assert.Equal(["1", "1", "0", "1", "0"], home.Work.Select(w => w.Value));
        // The second work item opens the pending issues page, which holds the one consignment
        // delivery.
        home.Work[1].Open.Execute(null);
        var issues = Assert.IsType<WhPendingIssuesViewModel>(store.ActiveDocument?.Content);
        Assert.Single(issues.Rows);
    }

    [Fact]
    public void A_purchase_order_is_counted_by_scanning_and_the_count_reaches_the_office_with_its_differences()
    {
        var shell = Store();
        var store = SignedIn(shell);
        var pending = Open<WhPendingReceiptsViewModel>(store, "WhPendingReceipts");
        pending.Selected = Assert.Single(pending.Rows);
        // The single pending receipt is the constructor's order, with its 2 items.
        Assert.Equal("2", pending.Selected.Items);
        pending.CountSelected.Execute(null);
        var count = Assert.IsType<WhReceiveCountViewModel>(store.ActiveDocument?.Content);
        Assert.Equal(2, count.Lines.Count);
        count.LocationId = "WH-MAIN";

        // Two scans of the sample book's ISBN and one of its code add up to 3 copies of it, as
        // checked below.
        foreach (var code in new[] { "978-977-000-001-4", "978-977-000-001-4", DemoData.BookItem })
        {
            count.ScanText = code;
            count.Scan.Execute(null);
        }
        // Paper that is not on the order is refused, and its code appears in the message.
        count.ScanText = "RM-PAPER-70";
        count.Scan.Execute(null);
        Assert.Equal(Texts.Format("WhRcv.NotOnOrder", Display.Isolate("RM-PAPER-70")), count.Error);
        var second = count.Lines.Single(l => l.ItemId == Second);
        (second.SoundText, second.DamagedText) = ("4", "1");
        Assert.Equal("3", count.Lines.Single(l => l.ItemId == DemoData.BookItem).SoundText);
        count.Confirm.Execute(null);
        Assert.Null(count.Error);
        count.PrintLast.Execute(null);
        Assert.Null(count.Error);
        // The printed count carries the number of the one count the store holds.
        Assert.Contains(Assert.Single(shell.Session!.Warehouse.Counts()).Number!, PdfText(count.LastPrinted));

        var log = Open<WhReceiptLogViewModel>(store, "WhReceiptLog");
        Assert.Single(log.Rows);
        // The book came 7 short, the second book one damaged.
        var diffs = Open<WhReceiptDiffsViewModel>(store, "WhReceiptDiffs");
        Assert.Equal(2, diffs.Rows.Count);
        // Once counted, the order leaves the pending receipts list.
        Assert.Empty(Open<WhPendingReceiptsViewModel>(store, "WhPendingReceipts").Rows);

        // The store saved the count through its own session, so the office session reloads to see
        // it.
        _office.Session.Reload();
        var office = _office.Open<ReceiptCountsViewModel>("ReceiptCounts");
        var row = Assert.Single(office.Rows);
        // Sound is the total over both books: 3 + 4 = 7.
        Assert.Equal("7", row.Sound);
        Assert.Equal("1", row.Damaged);
        // The office posts the count as the supplier's invoice: the counted sound copies come in.
        office.Selected = row;
        office.PostSelected.Execute(null);
        var invoice = Assert.IsType<PurchaseInvoiceViewModel>(_office.Workspace.ActiveDocument?.Content);
        // The invoice takes the sound counts, 3 and 4, not the ordered 10 and 5.
        Assert.Equal(["3", "4"], invoice.Lines.Select(l => l.QuantityText));
        invoice.Save.Execute(null);
        Assert.Null(invoice.Error);
        // The 200 bought in the constructor plus the 4 sound copies make 204; the damaged copy is
        // not added.
        Assert.Equal(204m, _office.Session.Kernel.Inventory.QuantityAt(Second, "WH-MAIN"));
    }

    [Fact]
    public void A_credit_sale_is_picked_by_scanning_cancelled_picked_again_and_delivered_with_its_papers_printed()
    {
        var s = _office.Session;
        // A credit sale from WH-MAIN of 2 copies of the sample book and 1 of the second, for the
        // store to pick.
        var (sale, _, _) = s.Do(s.Sales.Sell, new SalesInvoice(s.Today, SalePayment.Credit, "CUS-001", "WH-MAIN",
            [new SalesLine(DemoData.BookItem, 2m, 150m), new SalesLine(Second, 1m, 90m)]));
        var shell = Store();
        var store = SignedIn(shell);
        var issues = Open<WhPendingIssuesViewModel>(store, "WhPendingIssues");
        // The list holds this sale plus the sample company's consignment delivery.
        Assert.Equal(2, issues.Rows.Count);

        // Picks the sale by scanning, confirms with 2 parcels and checks that the row shows as
        // prepared; it runs once before the cancel and once after.
        void Pick()
        {
            issues.Selected = issues.Rows.Single(r => r.SourceId == sale.Id);
            issues.PickSelected.Execute(null);
            var pick = Assert.IsType<WhPickViewModel>(store.ActiveDocument?.Content);
            Assert.Equal(2, pick.Lines.Count);
            // The ISBN and then the code give the 2 copies of the sample book, and the second
            // book's ISBN gives its 1.
            foreach (var code in new[] { "978-977-000-001-4", DemoData.BookItem, "978-977-000-002-1" })
            {
                pick.ScanText = code;
                pick.Scan.Execute(null);
            }
            pick.ParcelsText = "2";
            pick.Confirm.Execute(null);
            Assert.Null(pick.Error);
            // Refresh rebuilds the rows, so the sale is selected again from the new list.
            issues.Refresh.Execute(null);
            issues.Selected = issues.Rows.Single(r => r.SourceId == sale.Id);
            Assert.True(issues.Selected.IsPrepared);
        }

        // Delivering before anything is prepared is refused.
        issues.Deliver.Execute(null);
        Assert.Equal(Texts.Get("WhIssue.ChoosePrepared"), issues.Error);
        Pick();
        issues.PrintPickList.Execute(null);
        Assert.Null(issues.Error);
        Assert.Contains(sale.Number!, PdfText(issues.LastPrinted));
        // Cancelling the preparation puts the sale back to unprepared, so it must be picked again
        // before it can be delivered.
        issues.CancelPrepared.Execute(null);
        Assert.Equal(Texts.Get("WhIssue.CancelledPrep"), issues.Info);
        Assert.False(issues.Rows.Single(r => r.SourceId == sale.Id).IsPrepared);

        Pick();
        // Delivery takes the sale off the list, creates the one issue note and prints it.
        issues.Deliver.Execute(null);
        Assert.Null(issues.Error);
        Assert.DoesNotContain(issues.Rows, r => r.SourceId == sale.Id);
        var note = Assert.Single(shell.Session!.Warehouse.Issued());
        Assert.Contains(note.Number!, PdfText(issues.LastPrinted));

        var notes = Open<WhIssueNotesViewModel>(store, "WhIssueNote");
        notes.Selected = Assert.Single(notes.Rows);
        notes.PrintNote.Execute(null);
        Assert.Null(notes.Error);
        Assert.Single(Open<WhIssueLogViewModel>(store, "WhIssueLog").Rows);
        Assert.Single(Open<WhUndeliveredViewModel>(store, "WhUndelivered").Rows);
    }

    [Fact]
    public void A_transfer_is_dispatched_in_two_steps_shown_in_transit_received_and_kept_in_the_register()
    {
        var shell = Store();
        var store = SignedIn(shell);
        var transfer = Open<StockTransferViewModel>(store, "Transfer");
        (transfer.TwoStep, transfer.FromCode, transfer.ToCode) = (true, "WH-MAIN", DemoData.BranchWarehouse);
        (transfer.Lines[0].ItemId, transfer.Lines[0].QuantityText) = (DemoData.BookItem, "10");
        // Add returns the new line, which is filled with the second book.
        var line = transfer.Add();
        (line.ItemId, line.QuantityText) = (Second, "500");
        transfer.Save.Execute(null);
        // 500 copies are refused, and the message cites the 200 on hand.
        Assert.Contains("200", transfer.Error);
        line.QuantityText = "5";
        transfer.Save.Execute(null);
        Assert.Null(transfer.Error);
        var inventory = shell.Session!.Kernel.Inventory;
        // A two-step dispatch adds nothing to the branch until it is received.
        Assert.Equal(0m, inventory.QuantityAt(Second, DemoData.BranchWarehouse));

        Assert.Single(Open<WhInTransitViewModel>(store, "WhInTransit").Rows);
        var receive = Open<WhReceiveTransferViewModel>(store, "WhReceiveTransfer");
        receive.Receive.Execute(null);
        Assert.Equal(Texts.Get("Print.ChooseRow"), receive.Error);
        receive.Selected = Assert.Single(receive.Rows);
        // The transfer's copies are summed over its lines: 10 + 5 = 15.
        Assert.Equal("15", receive.Selected.Copies);
        receive.Receive.Execute(null);
        Assert.Null(receive.Error);
        Assert.Empty(receive.Rows);
        // Receiving the 10 copies brings the branch to 50, so it held 40 of the sample book
        // before.
        Assert.Equal(50m, inventory.QuantityAt(DemoData.BookItem, DemoData.BranchWarehouse));
        Assert.Equal(5m, inventory.QuantityAt(Second, DemoData.BranchWarehouse));
        // The received transfer is no longer in transit.
        Assert.Empty(Open<WhInTransitViewModel>(store, "WhInTransit").Rows);

        // The sample year's transfer, and both books out to transit and in from it.
        var register = Open<WhTransfersViewModel>(store, "WhTransfers");
        (register.FromText, register.ToText) = ("", "");
        Assert.Equal(5, register.Rows.Count);
    }

    [Fact]
    public void A_book_fair_is_opened_from_scans_sells_at_the_office_and_is_closed_and_matched()
    {
        var shell = Store();
        var store = SignedIn(shell);
        var fair = Open<WhFairViewModel>(store, "WhFair");
        fair.LocationId = "WH-MAIN";
        fair.FairName = "معرض القاهرة";
        fair.Open.Execute(null);
        // Opening a fair with no scanned lines is refused.
        Assert.Equal(Texts.Get("WhLabels.Empty"), fair.Error);
        // Three scans of the sample book (ISBN, code, ISBN) and one of the second give 3 and 1.
        foreach (var code in new[] { "978-977-000-001-4", DemoData.BookItem, "978-977-000-001-4", Second })
        {
            fair.AddText = code;
            fair.AddScanned.Execute(null);
        }
        Assert.Equal(["3", "1"], fair.Lines.Select(l => l.QuantityText));
        fair.Open.Execute(null);
        Assert.Null(fair.Error);
        var opened = Assert.Single(fair.Fairs);
        Assert.True(opened.IsOpen);

        var s = _office.Session;
        s.Reload();
        // The office finds the fair's own location from its document and sells 2 copies there for
        // cash.
        var place = s.Kernel.Documents.Find(opened.FairId)!.LocationId!;
        s.Do(s.Sales.Sell, new SalesInvoice(s.Today, SalePayment.Cash, "CUS-001", place, [new SalesLine(DemoData.BookItem, 2m, 150m)]));
        // The store shell reloads to see the office's sale before it closes the fair.
        shell.Session!.Reload();

        fair = Open<WhFairViewModel>(store, "WhFair");
        fair.Selected = Assert.Single(fair.Fairs);
        // Unsold copies go back to WH-MAIN when the fair closes.
        fair.ReturnToId = "WH-MAIN";
        fair.Close.Execute(null);
        Assert.Null(fair.Error);
        Assert.False(Assert.Single(fair.Fairs).IsOpen);

        var match = Open<WhFairMatchViewModel>(store, "WhFairMatch");
        // One row for each book supplied to the fair.
        Assert.Equal(2, match.Rows.Count);
        // Supplied 3, sold 2, the one left back to the store.
        Assert.Equal(["3", "2", "1"], match.Rows.Single(r => r[0] == DemoData.BookItem)[2..5]);
    }

    [Fact]
    public void A_blind_stocktake_and_a_cycle_count_are_saved_for_approval_and_kept_in_the_count_log()
    {
        var store = SignedIn(Store());
        var stocktake = Open<StocktakeViewModel>(store, "WhStocktake");
        stocktake.LocationId = "WH-MAIN";
        // The warehouse face saves counts for approval but cannot approve them.
        Assert.False(stocktake.CanApprove);
        stocktake.SaveForApproval.Execute(null);
        Assert.Equal(Texts.Get("Stocktake.NothingCounted"), stocktake.Error);
        var book = stocktake.Lines.Single(l => l.ItemId == DemoData.BookItem);
        // Blind: the book quantity is not shown to the counter.
        Assert.Equal("", book.BookText);
        // The sample book is counted at 570 and the second book at 199.
        book.CountedText = "570";
        stocktake.Lines.Single(l => l.ItemId == Second).CountedText = "199";
        stocktake.SaveForApproval.Execute(null);
        Assert.Null(stocktake.Error);
        Assert.Equal(2, Assert.Single(stocktake.Pending).Lines);
        stocktake.Print.Execute(null);
        Assert.Null(stocktake.Error);
        // The sheet must not show the sample book's quantity on the books, 575, so the count stays
        // blind.
        Assert.DoesNotContain("575", PdfText(stocktake.LastPrinted));

        var cycle = Open<StocktakeViewModel>(store, "WhCycleCount");
        // The cycle count command opens the same page type in cycle mode.
        Assert.True(cycle.IsCycle);
        cycle.LocationId = DemoData.BranchWarehouse;
        cycle.Lines.Single(l => l.ItemId == DemoData.BookItem).CountedText = "38";
        cycle.SaveForApproval.Execute(null);
        Assert.Null(cycle.Error);
        cycle.SelectedPending = cycle.Pending.Single(p => p.Location == Names.Location(_office.Session, DemoData.BranchWarehouse));
        // The branch's draft is cancelled, yet it still appears in the count log below.
        cycle.CancelDraft.Execute(null);
        Assert.Equal(Texts.Get("Stocktake.Cancelled"), cycle.Info);

        var log = Open<WhCountLogViewModel>(store, "WhCountLog");
        // Both saved counts are listed, the cancelled one included.
        Assert.Equal(2, log.Rows.Count);

        // The office approves the blind count, and the book stock takes the counted figures.
        _office.Session.Reload();
        var office = _office.Open<StocktakeViewModel>("Stocktake");
        office.SelectedPending = Assert.Single(office.Pending);
        office.Approve.Execute(null);
        Assert.Null(office.Error);
        // Approval sets the stock to the counted figures: 575 becomes 570, and 200 becomes 199.
        Assert.Equal(570m, _office.Session.Kernel.Inventory.QuantityAt(DemoData.BookItem, "WH-MAIN"));
        Assert.Equal(199m, _office.Session.Kernel.Inventory.QuantityAt(Second, "WH-MAIN"));
    }

    [Fact]
    public void A_write_off_request_is_scanned_submitted_and_posted_by_the_office()
    {
        var shell = Store();
        var store = SignedIn(shell);
        var request = Open<WhWriteOffRequestViewModel>(store, "WhWriteOffRequest");
        request.LocationId = "WH-MAIN";
        request.Submit.Execute(null);
        // Submitting with nothing scanned is refused.
        Assert.Equal(Texts.Get("WhLabels.Empty"), request.Error);
        // Scans 2 copies of the sample book and 1 of the second.
        foreach (var code in new[] { "978-977-000-001-4", "978-977-000-001-4", Second })
        {
            request.AddText = code;
            request.AddScanned.Execute(null);
        }
        request.Reason = "تلف بالرطوبة";
        request.Submit.Execute(null);
        Assert.Equal(Texts.Get("WhWor.Submitted"), request.Info);
        // One pending request of 3 copies.
        Assert.Equal("3", Assert.Single(request.Pending).Copies);

        _office.Session.Reload();
        var office = _office.Open<WriteOffRequestsViewModel>("WriteOffRequests");
        office.Selected = Assert.Single(office.Rows);
        office.PostSelected.Execute(null);
        Assert.Null(office.Error);
        Assert.Empty(office.Rows);
        // Posting takes the copies out: 575 − 2 = 573, and 200 − 1 = 199.
        Assert.Equal(573m, _office.Session.Kernel.Inventory.QuantityAt(DemoData.BookItem, "WH-MAIN"));
        Assert.Equal(199m, _office.Session.Kernel.Inventory.QuantityAt(Second, "WH-MAIN"));
    }

    [Fact]
    public void Returns_are_inspected_whole_with_the_damaged_copies_set_apart_and_kept_in_the_return_log()
    {
        var s = _office.Session;
        var (sale, _, _) = s.Do(s.Sales.Sell, new SalesInvoice(s.Today, SalePayment.Credit, "CUS-001", "WH-MAIN",
            [new SalesLine(DemoData.BookItem, 4m, 150m), new SalesLine(Second, 3m, 90m)]));
        // Returns 2 of the 4 sample books and all 3 copies of the second, 5 copies in all.
        s.Do(s.Sales.Return, new SalesReturn(s.Today, sale.Id, [new SalesReturnLine(DemoData.BookItem, 2m), new SalesReturnLine(Second, 3m)]),
            s.Kernel.Ledger);
        var shell = Store();
        var store = SignedIn(shell);
        var pending = Open<WhPendingReturnsViewModel>(store, "WhPendingReturns");
        // This return plus the sample company's consignment return.
        Assert.Equal(2, pending.Rows.Count);
        pending.InspectSelected.Execute(null);
        Assert.Equal(Texts.Get("Print.ChooseRow"), pending.Error);
        // The return is chosen by its copies: 2 + 3 = 5.
        pending.Selected = pending.Rows.Single(r => r.Copies == "5");
        pending.InspectSelected.Execute(null);
        var inspect = Assert.IsType<WhInspectViewModel>(store.ActiveDocument?.Content);
        Assert.Equal(2, inspect.Lines.Count);
        var second = inspect.Lines.Single(l => l.ItemId == Second);
        second.SoundText = "2";
        inspect.Confirm.Execute(null);
        // Only 2 of the 3 returned copies of the second book are accounted for, so the inspection
        // is refused.
        Assert.NotNull(inspect.Error);
        second.DamagedText = "1";
        inspect.Confirm.Execute(null);
        Assert.Null(inspect.Error);
        var inventory = shell.Session!.Kernel.Inventory;
        // The damaged copy is held at the damaged-stock location.
        Assert.Equal(1m, inventory.QuantityAt(Second, WarehouseOperations.DamagedLocationId));

        Assert.Single(Open<WhPendingReturnsViewModel>(store, "WhPendingReturns").Rows);
        Assert.Single(Open<WhReturnLogViewModel>(store, "WhReturnLog").Rows);
    }

    [Fact]
    public void Bins_and_cartons_are_saved_and_shelf_and_carton_labels_print()
    {
        var shell = Store();
        var store = SignedIn(shell);
        var bins = Open<WhBinsViewModel>(store, "WhBins");
        bins.LocationId = "WH-MAIN";
        bins.Save.Execute(null);
        // Saving with no bin changed is refused.
        Assert.Equal(Texts.Get("WhBins.NothingChanged"), bins.Error);
        bins.Lines.Single(l => l.ItemId == DemoData.BookItem).BinText = "A-01";
        bins.Lines.Single(l => l.ItemId == Second).BinText = "A-02";
        bins.Save.Execute(null);
        Assert.Equal(Texts.Format("WhBins.Saved", 2), bins.Info);
        // The bin is stored per item and warehouse.
        Assert.Equal("A-02", shell.Session!.Kernel.Inventory.BinOf(Second, "WH-MAIN"));
        bins.PrintLabels.Execute(null);
        Assert.Null(bins.Error);
        var shelf = PdfText(bins.LastPrinted);
        Assert.Contains("A-02", shelf);
        // Shelf labels carry the ISBN without hyphens.
        Assert.Contains("9789770000014", shelf);

        var cartons = Open<WhCartonsViewModel>(store, "WhCartons");
        var carton = cartons.Lines.Single(l => l.ItemId == Second);
        carton.CartonText = "x";
        cartons.Save.Execute(null);
        // A carton quantity that is not a number is refused, and the message names the item's
        // code.
        Assert.Equal(Texts.Format("WhCartons.Invalid", Second), cartons.Error);
        carton.CartonText = "50";
        cartons.Lines.Single(l => l.ItemId == DemoData.BookItem).CartonText = "25";
        cartons.Save.Execute(null);
        Assert.Null(cartons.Error);
        Assert.Equal(50, shell.Session.Kernel.Inventory.FindItem(Second)!.CartonQuantity);

        var labels = Open<WhLabelsViewModel>(store, "WhLabels");
        labels.LocationId = "WH-MAIN";
        // Text that matches no item is refused.
        labels.AddText = "لا يوجد";
        labels.AddScanned.Execute(null);
        Assert.Equal(Texts.Format("WhLabels.NotFound", Display.Isolate("لا يوجد")), labels.Error);
        foreach (var code in new[] { "978-977-000-001-4", "978-977-000-001-4", Second })
        {
            labels.AddText = code;
            labels.AddScanned.Execute(null);
        }
        // Two scans of the sample ISBN and one of the second book's code give counts of 2 and 1.
        Assert.Equal(["2", "1"], labels.Lines.Select(l => l.CountText));
        labels.Kind = LabelKind.Carton;
        labels.Print.Execute(null);
        Assert.Null(labels.Error);
        // Carton labels carry the second book's ISBN without hyphens.
        Assert.Contains("9789770000021", PdfText(labels.LastPrinted));
    }

    [Fact]
    public void A_scanned_isbn_or_code_in_the_search_box_opens_the_item_balances_at_every_warehouse()
    {
        var store = SignedIn(Store());
        store.SearchText = "978-977-000-001-4";
        // Runs the first search result, which for a scanned ISBN opens the item's balances.
        store.RunFirstResult.Execute(null);
        var balances = Assert.IsType<WhBalancesViewModel>(store.ActiveDocument?.Content);
        // The main warehouse, the branch and the distributor's consignment.
        Assert.Equal(3, balances.Rows.Count);
        Assert.All(balances.Rows, r => Assert.Equal(DemoData.BookItem, r[0]));

        store.SearchText = Second;
        store.RunFirstResult.Execute(null);
        balances = Assert.IsType<WhBalancesViewModel>(store.ActiveDocument?.Content);
        // Column 5 of the second book's single row holds its 200 copies.
        Assert.Equal("200", Assert.Single(balances.Rows)[5]);
    }

    [Fact]
    public void A_keeper_of_one_warehouse_sees_only_its_paper_and_cannot_pick_another_warehouse_s_sale()
    {
        var s = _office.Session;
        var (sale, _, _) = s.Do(s.Sales.Sell, new SalesInvoice(s.Today, SalePayment.Credit, "CUS-001", "WH-MAIN",
            [new SalesLine(DemoData.BookItem, 1m, 150m), new SalesLine(Second, 1m, 90m)]));
        AddUser("branch", "Role.Preset.Warehouse", DemoData.BranchWarehouse);
        // A keeper limited to the branch warehouse.
        var store = SignedIn(Store(), "branch");
        var home = Assert.IsType<WarehouseHomeViewModel>(store.ActiveDocument?.Content);
        Assert.Equal(["1", "0", "0", "0", "0"], home.Work.Select(w => w.Value));
        // The sale from WH-MAIN is hidden from this keeper's pending issues.
        Assert.Empty(Open<WhPendingIssuesViewModel>(store, "WhPendingIssues").Rows);

        // Opening the pick page directly by the sale's id gets past the list's filter, so the
        // restriction has to hold at confirm.
        store.Open("WhPick", "whpick:" + sale.Id);
        var pick = Assert.IsType<WhPickViewModel>(store.ActiveDocument?.Content);
        // Every line is marked fully picked, so only the warehouse restriction can refuse the
        // confirm.
        foreach (var line in pick.Lines) line.PickedText = line.RequiredText;
        pick.Confirm.Execute(null);
        Assert.Contains("مقيَّد بالمخزن " + DemoData.BranchWarehouse, pick.Error);
        // No issue is recorded for the sale.
        Assert.Null(s.Warehouse.IssueOf(sale));
    }

    [Fact]
    public void The_warehouse_face_rings_no_bell_for_the_office_s_entry_requests()
    {
        AddUser("accountant", "Role.Preset.Accountant");
        // An office-face shell over the same database, signed in as the accountant.
        var clerk = new ShellViewModel(_office.Db.Admin, _office.Db.Name, new SystemClock(), Office.Options());
        SignedIn(clerk, "accountant");
        var s = clerk.Session!;
        // The accountant asks to cancel the last ledger entry with this description, which adds
        // one pending entry request.
        s.Do(s.Vouchers.RequestCancelEntry, s.Kernel.Ledger.Entries.Last(e => e.Description == "مقاصة عمولة الموزع مع ذمته").Number, "قيد مكرر");

        var shell = Store();
        var store = SignedIn(shell);
        // The warehouse session does see the request in the kernel.
        Assert.Single(shell.Session!.Kernel.EntryRequests.Pending);
        // Its catalog has no requests page for the bell to open.
        Assert.False(store.HasPendingRequests);
    }

    [Fact]
    public void A_pick_must_match_the_whole_document_and_an_order_takes_no_second_count_before_the_first_is_posted()
    {
        var s = _office.Session;
        var (sale, _, _) = s.Do(s.Sales.Sell, new SalesInvoice(s.Today, SalePayment.Credit, "CUS-001", "WH-MAIN",
            [new SalesLine(DemoData.BookItem, 2m, 150m), new SalesLine(Second, 1m, 90m)]));
        var shell = Store();
        var store = SignedIn(shell);
        store.Open("WhPick", "whpick:" + sale.Id);
        var pick = Assert.IsType<WhPickViewModel>(store.ActiveDocument?.Content);
        // One scan of each code leaves the sample book at 1 of 2.
        pick.ScanText = DemoData.BookItem;
        pick.Scan.Execute(null);
        pick.ScanText = Second;
        pick.Scan.Execute(null);
        pick.Confirm.Execute(null);
        Assert.Contains("التجهيز يطابق المستند كاملًا", pick.Error);
        // With zero parcels and the book now at its full 2, only the parcel-count check can
        // refuse.
        pick.ParcelsText = "0";
        pick.Lines.Single(l => l.ItemId == DemoData.BookItem).PickedText = "2";
        pick.Confirm.Execute(null);
        Assert.Equal("عدد الطرود من 1 إلى 10000.", pick.Error);
        Assert.Null(shell.Session!.Warehouse.IssueOf(sale));

        // The constructor's purchase order, still waiting for its count.
        var order = Assert.Single(shell.Session.Warehouse.PendingReceipts()).Order;
        for (var round = 0; round < 2; round++)
        {
            // Opens the count page directly by the order's id, in each of two rounds.
            store.Open("WhReceiveCount", "whreceivecount:" + order.Id);
            var count = Assert.IsType<WhReceiveCountViewModel>(store.ActiveDocument?.Content);
            count.LocationId = "WH-MAIN";
            count.Lines[0].SoundText = "1";
            count.Confirm.Execute(null);
            // The first count goes through; the second is refused while the first is still
            // unposted.
            if (round == 0) Assert.Null(count.Error);
            else Assert.Contains("لم يُرحَّل استلامه بعد", count.Error);
        }
        // Only the first count is kept.
        Assert.Single(shell.Session.Warehouse.Counts());
    }
}
