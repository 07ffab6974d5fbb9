/*
 * Drives the accounting pages end to end against a sample company that has been filled with demo
 * data, through an Office harness that holds the session and the shell. xUnit builds a fresh
 * instance for each test and disposes it afterwards, so no ledger state carries from one test to
 * the next. Helpers open a page by its command in the signed-in workspace, type journal lines into
 * a form and save it, and read the entry number back from the saved document. Each test then
 * checks two things: the page's messages and rows, and the kernel's chart, ledger, periods and
 * budgets. A behaviour therefore has to show up both on screen and in the stored books.
 */
using PublishingERP.Domain;
using PublishingERP.Presentation;
using PublishingERP.Printing;

namespace PublishingERP.Tests;

/// <summary>
/// The accounting jobs as an accountant does them on the sample company: the chart and its card,
/// journal vouchers and the opening entry, correcting posted entries, the ledger reports and
/// statements, the budget, and closing periods and the year.
/// </summary>
public sealed class AccountsJobsTests : IDisposable
{
    /// <summary>
    /// Used both as the password and as its confirmation when the clerk user is created, and again
    /// to sign in as that clerk.
    /// </summary>
    private const string ClerkPassword = "Clerk#2026pass";
    private readonly Office _office = new();
    private readonly string _folder;

    public AccountsJobsTests()
    {
        // Populating comes first because the tests rely on the sample chart codes (1110, 6140,
        // 2410 and others), the party D01, the sample sales invoices and the calendar's periods.
        DemoData.Populate(_office.Session);
        _folder = _office.PrintIntoFolder();
    }

    /// <summary>
    /// Runs after every test and releases the office that the constructor built.
    /// </summary>
    public void Dispose() => _office.Dispose();

    private ErpSession S => _office.Session;
    /// <summary>
    /// Assert.IsType fails the test outright when the shell is not showing a workspace, for example
    /// between signing out and signing in, so the helpers never carry on with a null workspace.
    /// </summary>
    private WorkspaceViewModel Workspace => Assert.IsType<WorkspaceViewModel>(_office.Shell.Current);
    /// <summary>
    /// Formats with the session currency's decimal places, so expected strings match what the pages
    /// render character for character.
    /// </summary>
    private string Money(decimal v) => Display.Money(v, S.Currency.Decimals);
    /// <summary>
    /// The earliest year among the calendar's periods; every date a test builds is placed in this
    /// year.
    /// </summary>
    private int Year => S.Kernel.Calendar.Periods.Min(p => p.Year);
    /// <summary>A day of the sample year with no sample activity, so the day's reports hold only what a test posts.</summary>
    private string Quiet => Display.Date(new DateOnly(Year, 6, 15));

    /// <summary>Opens a page by its command in whichever workspace is signed in.</summary>
    private T Open<T>(string command) where T : class
    {
        Workspace.Open(command);
        // If the command opened no document, ActiveDocument is null and IsType fails, rather than
        // handing back a null page.
        return Assert.IsType<T>(Workspace.ActiveDocument?.Content);
    }

    /// <summary>Fills a journal form line by line as the accountant types it and saves it.</summary>
    private static void Post(JournalLinesViewModel page, string date, params (string Account, string Debit, string Credit)[] lines)
    {
        // Post does not check the result of saving. Callers read page.Error to learn whether the
        // voucher was refused.
        page.DateText = date;
        // A fixed narration keeps a test from tripping the narration rule. The narration test
        // clears it on purpose.
        page.Description = "قيد تسوية";
        while (page.Lines.Count < lines.Length) page.AddLine.Execute(null);
        // Zip stops at the shorter of the two sequences, so page lines beyond those supplied are
        // left untouched. Each account is picked with Single, which throws if the code is missing
        // or appears twice.
        foreach (var (line, (account, debit, credit)) in page.Lines.Zip(lines))
            (line.Account, line.DebitText, line.CreditText) = (page.Accounts.Single(a => a.Code == account), debit, credit);
        page.Save.Execute(null);
    }

    /// <summary>Posts a balanced journal voucher through its page and hands back the entry number.</summary>
    private long Journal(string date, params (string Account, string Debit, string Credit)[] lines)
    {
        var jv = Open<JournalVoucherViewModel>("JournalVoucher");
        Post(jv, date, lines);
        Assert.Null(jv.Error);
        // The null-forgiving reads are only reached once the Error check has passed, which means
        // the save produced a document with a journal entry.
        return S.Kernel.Documents.Get(jv.LastDocumentId!).JournalEntryNumber!.Value;
    }

    private void SignInAs(string user, string password)
    {
        // Signing out replaces the shell's current view, so Workspace resolves to the new user's
        // workspace once SignIn returns.
        Workspace.Open("SignOut");
        Office.SignIn(_office.Shell, user, password);
    }

    [Fact]
    public void The_account_card_adds_edits_and_deletes_an_unused_account_and_refuses_a_used_one()
    {
        var card = Open<AccountCardViewModel>("AccountCard");
        var group = card.Parents.Single(p => p.Value == S.Kernel.Chart.Get("6140").ParentCode);
        card.Parent = group;
        // A parent with no name yet is refused, so the card reports an error instead of saving.
        card.Save.Execute(null);
        Assert.NotNull(card.Error);

        card.Name = "عمولات بنكية";
        card.Save.Execute(null);
        Assert.Null(card.Error);
        // The card assigns the new account's code on save, and the test keeps it for later
        // lookups.
        var fees = card.Code;
        // New empties the card so a second account can be added under the same group.
        card.New.Execute(null);
        (card.Parent, card.Name) = (group, "اشتراكات");
        card.Save.Execute(null);
        var subscriptions = card.Code;
        Assert.Equal(group.Value, S.Kernel.Chart.Get(subscriptions).ParentCode);

        // Selecting an existing row loads it into the card, so the following Save renames that
        // account instead of adding one.
        card.Selected = card.Rows.Single(r => r.Code == fees);
        card.Name = "عمولات ومصاريف بنكية";
        card.Save.Execute(null);
        Assert.Equal("عمولات ومصاريف بنكية", S.Kernel.Chart.Get(fees).Name);

        card.Selected = card.Rows.Single(r => r.Code == subscriptions);
        // The new subscriptions account has no postings, so the card allows it to be deleted.
        Assert.True(card.CanDelete);
        card.Delete.Execute(null);
        Assert.Equal(Texts.Format("Card.Account.Deleted", Display.Isolate(subscriptions)), card.Info);
        Assert.Null(S.Kernel.Chart.Find(subscriptions));

        // The cash account carries entries: the card says so and keeps it.
        card.Selected = card.Rows.Single(r => r.Code == "1110");
        Assert.False(card.CanDelete);
        Assert.StartsWith(Texts.Get("Card.Account.CannotDelete"), card.Usage);
        // Delete runs anyway here to show that the command leaves a used account in place.
        card.Delete.Execute(null);
        Assert.NotNull(S.Kernel.Chart.Find("1110"));
        // The domain layer refuses the deletion too, not only the card.
        Assert.Throws<DomainException>(() => S.MasterData.DeleteAccount("1110"));

        var tree = Open<AccountsViewModel>("ChartOfAccounts");
        tree.Selected = tree.Rows.Single(r => r.Code == fees);
        tree.OpenSelected.Execute(null);
        // Opening a row from the chart tree shows that account's card as a dialog.
        Assert.Equal(fees, Assert.IsType<AccountCardViewModel>(Workspace.Dialog!.Content).Code);

        // The chart the company starts with already keeps cost of sales and operating costs apart.
        Assert.False(tree.CanArrange);
    }

    [Fact]
    public void A_journal_voucher_posts_only_when_balanced_and_the_journal_book_shows_its_lines()
    {
        var jv = Open<JournalVoucherViewModel>("JournalVoucher");
        var entries = S.Kernel.Ledger.Entries.Count;
        // Debits come to 250 + 150 = 400 against 300 credit, so the form reports a difference of
        // 100 and posts nothing.
        Post(jv, Quiet, ("6140", "250", ""), ("6120", "150", ""), ("1110", "", "300"));
        Assert.False(jv.IsBalanced);
        Assert.Equal(Texts.Format("JV.Difference", Money(100m)), jv.Difference);
        Assert.NotNull(jv.Error);
        Assert.Equal(entries, S.Kernel.Ledger.Entries.Count);

        // Raising the credit to 400 gives 400 against 400. Save runs directly, without Post, so
        // the lines already typed are kept.
        jv.Lines[2].CreditText = "400";
        jv.Save.Execute(null);
        Assert.Null(jv.Error);
        var number = S.Kernel.Documents.Get(jv.LastDocumentId!).JournalEntryNumber!.Value;

        var book = Open<JournalViewModel>("Journal");
        book.Selected = book.Rows.Single(r => r.Number == number);
        // The journal book lists the lines in the order they were typed.
        Assert.Equal(["6140", "6120", "1110"], book.Lines.Select(l => l.Code));
        Assert.Equal(Money(400m), book.Lines[2].Credit);

        // Request opens a scope that prints in Arabic until it is disposed. The printed pages must
        // carry the voucher's document number.
        using (PrintLanguage.Request(Texts.Arabic)) jv.PrintLast.Execute(null);
        Assert.Null(jv.Error);
        Assert.Contains(S.Kernel.Documents.Get(jv.LastDocumentId!).Number!, string.Concat(PrintingTests.Pages(jv.LastPrinted!)));
    }

    [Fact]
    public void A_journal_voucher_needs_a_narration_and_a_party_on_a_party_account_line()
    {
        var jv = Open<JournalVoucherViewModel>("JournalVoucher");
        Post(jv, Quiet, ("1210", "500", ""), ("4110", "", "500"));
        Assert.Contains("السطر 1: الحساب 1210", jv.Error);
        jv.Description = "";
        jv.Lines[0].Party = jv.Parties.Single(p => p.Value == "D01");
        // With the party now set, the remaining fault is the narration that was cleared, and that
        // becomes the only error.
        jv.Save.Execute(null);
        Assert.Equal("بيان القيد مطلوب.", jv.Error);

        // A line moved off a party account drops its party.
        jv.Lines[0].Account = jv.Accounts.Single(a => a.Code == "1110");
        Assert.Null(jv.Lines[0].Party.Value);
        jv.Description = "بيع نقدي";
        jv.Save.Execute(null);
        Assert.Null(jv.Error);
    }

    [Fact]
    public void The_opening_entry_posts_once_and_a_second_is_refused()
    {
        var opening = Open<OpeningEntryViewModel>("OpeningEntry");
        Assert.Equal(Texts.Get("Opening.None"), opening.Existing);
        var start = Display.Date(new DateOnly(Year, 1, 1));
        // Grouping commas are accepted. The three lines post 10,000 + 5,000 = 15,000 in debits
        // against 15,000 credited to 3110.
        Post(opening, start, ("1110", "10,000", ""), ("1120", "5,000", ""), ("3110", "", "15,000"));
        Assert.Null(opening.Error);
        var posted = S.Vouchers.ActiveOpening()!;
        Assert.Equal(15_000m, S.Kernel.Ledger.Get(posted.JournalEntryNumber!.Value).TotalDebit);

        // A second opening entry is refused, and the error quotes the number of the existing one.
        // The count of openings stays at one.
        Post(opening, start, ("1110", "100", ""), ("3110", "", "100"));
        Assert.Contains(posted.Number!, opening.Error);
        Assert.Single(S.Vouchers.Openings());
    }

    [Fact]
    public void An_administrator_edits_and_cancels_a_posted_entry_but_not_a_document_s()
    {
        // Two separate manual entries: one gets edited and the other cancelled.
        var first = Journal(Quiet, ("6140", "250", ""), ("1110", "", "250"));
        var second = Journal(Quiet, ("6120", "80", ""), ("1110", "", "80"));

        var book = Open<JournalViewModel>("Journal");
        book.Selected = book.Rows.Single(r => r.Number == first);
        book.OpenSelected.Execute(null);
        var edit = Assert.IsType<EntryEditViewModel>(Workspace.Dialog!.Content);
        Assert.True(edit.CanEdit);
        (edit.Lines[0].DebitText, edit.Lines[1].CreditText, edit.Reason) = ("300", "300", "تصحيح المبلغ");
        edit.Save.Execute(null);
        Assert.Null(edit.Error);
        Assert.Null(Workspace.Dialog);
        // One edit leaves the entry at revision 1 with a debit total of 300.
        Assert.Equal((1, 300m), (S.Kernel.Ledger.Get(first).Revision, S.Kernel.Ledger.Get(first).TotalDebit));

        // OpenEntry opens the entry dialog straight from its number, with no journal book in
        // between.
        Workspace.OpenEntry(second);
        edit = Assert.IsType<EntryEditViewModel>(Workspace.Dialog!.Content);
        edit.Reason = "مكرر";
        edit.CancelEntry.Execute(null);
        Assert.Null(edit.Error);
        Assert.True(S.Kernel.Ledger.Get(second).IsCancelled);

        // Back to the open journal from the ribbon: its filter stays, and a later entry shows.
        book = Open<JournalViewModel>("Journal");
        // The filter is set on the open journal. Reopening the same command must give back a page
        // that still hides cancelled entries and also lists the entry posted in between.
        book.HideCancelled = true;
        var third = Journal(Quiet, ("6120", "20", ""), ("1110", "", "20"));
        book = Open<JournalViewModel>("Journal");
        Assert.True(book.HideCancelled);
        Assert.Contains(book.Rows, r => r.Number == third);
        Assert.DoesNotContain(book.Rows, r => r.Number == second);

        // A sales invoice's entry is corrected from its invoice, not from the book.
        var sale = S.Kernel.Documents.All.First(d => d.Type.Code == "SINV").JournalEntryNumber!.Value;
        Workspace.OpenEntry(sale);
        edit = Assert.IsType<EntryEditViewModel>(Workspace.Dialog!.Content);
        Assert.False(edit.CanEdit);
        Assert.True(edit.HasDocumentNotice);
        // The domain refuses to cancel a document's entry directly, not only the dialog.
        Assert.Throws<DomainException>(() => S.Vouchers.CancelEntry(sale, "خطأ"));
        edit.OpenDocument.Execute(null);
        Assert.Null(Workspace.Dialog);
        // OpenDocument closes the dialog and switches the workspace to the invoices page.
        Assert.Equal("invoices", Workspace.ActiveDocument!.Page);
    }

    [Fact]
    public void A_clerk_s_edit_and_cancel_become_requests_the_administrator_approves_or_rejects()
    {
        var users = Open<UsersViewModel>("Users");
        users.New.Execute(null);
        (users.UserId, users.DisplayName, users.Password, users.PasswordConfirm) = ("clerk", "المحاسب", ClerkPassword, ClerkPassword);
        users.Preset = users.Presets[0];
        users.Save.Execute(null);
        Assert.Null(users.Error);
        var first = Journal(Quiet, ("6140", "250", ""), ("1110", "", "250"));
        var second = Journal(Quiet, ("6120", "80", ""), ("1110", "", "80"));

        SignInAs("clerk", ClerkPassword);
        Workspace.OpenEntry(first);
        var edit = Assert.IsType<EntryEditViewModel>(Workspace.Dialog!.Content);
        Assert.False(edit.IsAdmin);
        (edit.Lines[0].DebitText, edit.Lines[1].CreditText, edit.Reason) = ("275", "275", "فاتورة الكهرباء");
        edit.Save.Execute(null);
        Assert.Null(edit.Error);
        Assert.Equal(Texts.Format("Entry.EditSent", Display.Isolate(first.ToString())), edit.Notice);
        Assert.Equal(250m, S.Kernel.Ledger.Get(first).TotalDebit);
        Workspace.OpenEntry(second);
        edit = Assert.IsType<EntryEditViewModel>(Workspace.Dialog!.Content);
        edit.CancelEntry.Execute(null);
        // A cancel request without a reason is refused before anything is sent.
        Assert.Equal("سبب الطلب إلزامي.", edit.Error);
        edit.Reason = "مكرر";
        edit.CancelEntry.Execute(null);
        Assert.True(edit.IsSent);
        // While a request waits, the entry cannot be changed again.
        Workspace.OpenEntry(first);
        // The first entry has a pending request, so the dialog will not let it be edited again.
        Assert.False(Assert.IsType<EntryEditViewModel>(Workspace.Dialog!.Content).CanEdit);

        SignInAs("admin", Office.Password);
        // Even the administrator cannot cancel directly while a request on that entry is pending.
        Assert.Throws<DomainException>(() => S.Vouchers.CancelEntry(first, "مباشرة"));
        var requests = Open<EntryRequestsViewModel>("EntryRequests");
        // Requests are listed in entry order: the edit of the first entry, then the cancellation
        // of the second.
        Assert.Equal([first, second], requests.Rows.Select(r => r.Entry));
        // Approve acts on the first request, which applies 275 to the first entry. Reject then
        // acts on the second request, which leaves that entry uncancelled.
        requests.Approve.Execute(null);
        Assert.Equal(Texts.Format("EntryRequests.Approved", Display.Isolate(first.ToString())), requests.Info);
        Assert.Equal(275m, S.Kernel.Ledger.Get(first).TotalDebit);
        requests.RejectReason = "ليس مكررًا";
        requests.Reject.Execute(null);
        Assert.False(S.Kernel.Ledger.Get(second).IsCancelled);
        Assert.Equal(Texts.Get("EntryRequests.None"), requests.Summary);
        // Once no request is left, Approve reports that a row must be chosen.
        requests.Approve.Execute(null);
        Assert.Equal(Texts.Get("EntryRequests.Choose"), requests.Error);
    }

    [Fact]
    public void The_ledger_trial_balance_and_account_balances_show_the_postings_and_balance()
    {
        // A single entry posting 250 + 150 in debits against 400 credited to cash.
        Journal(Quiet, ("6140", "250", ""), ("6120", "150", ""), ("1110", "", "400"));

        var ledger = Open<LedgerViewModel>("GeneralLedger");
        ledger.Account = ledger.Accounts.Single(a => a.Code == "6140");
        var row = Assert.Single(ledger.Rows);
        Assert.Equal(Money(250m), row.Debit);
        // The ledger summary for 6140 gives one posting, 250 debit, a credit of "0", and a closing
        // balance of 250 marked as debit.
        Assert.Equal(Texts.Format("Ledger.Summary", 1, Money(250m), "0", $"{Money(250m)} {Texts.Get("Ledger.Dr")}"), ledger.Summary);
        ledger.Selected = row;
        ledger.OpenSelected.Execute(null);
        Assert.IsType<EntryEditViewModel>(Workspace.Dialog!.Content);

        var trial = Open<TrialBalanceViewModel>("TrialBalance");
        Assert.True(trial.IsBalanced);
        // A balanced trial balance shows an empty status.
        Assert.Equal("", trial.Status);
        Assert.Equal(trial.TotalDebit, trial.TotalCredit);
        Assert.Equal(Money(150m), trial.Rows.Single(r => r.Code == "6120").Debit);
        // Month 13 cannot be a valid date, so the refresh is refused with the invalid-date
        // message.
        trial.AsOfText = "31/13/2020";
        trial.Refresh.Execute(null);
        Assert.Equal(Texts.Get("TB.DateInvalid"), trial.Error);

        var balances = Open<AccountBalancesViewModel>("AccountBalances");
        (balances.FromText, balances.ToText) = (Quiet, Quiet);
        balances.Refresh.Execute(null);
        // Codes come back wrapped in the Unicode embedding marks U+202A and U+202C, which are
        // trimmed off. On the quiet day only the three accounts this test posted to show any
        // activity.
        Assert.Equal(["1110", "6120", "6140"], balances.Rows.Where(r => r.Debit != "0" || r.Credit != "0").Select(r => r.Code.Trim('\u202A', '\u202C')));
        // The summary counts every row, not only the active ones, and shows totals of 400 on each
        // side.
        Assert.Equal(Texts.Format("Balances.Summary", balances.Rows.Count, Money(400m), Money(400m)), balances.Summary);
    }

    [Fact]
    public void Final_accounts_balance_and_print_the_income_statement_and_balance_sheet()
    {
        Journal(Quiet, ("6140", "250", ""), ("1110", "", "250"));
        var final = Open<FinalAccountsViewModel>("FinalAccounts");
        Assert.True(final.IsBalanced);
        Assert.Equal("", final.BalanceText);
        // The income statement holds the posted expense 6140 as well as the sample revenue account
        // 4110.
        Assert.Contains(final.IncomeRows, r => r.Code == "6140");
        Assert.Contains(final.IncomeRows, r => r.Code == "4110");

        using (PrintLanguage.Request(Texts.Arabic)) final.PrintIncome.Execute(null);
        Assert.Null(final.Error);
        var income = string.Concat(PrintingTests.Pages(final.LastPrinted!));
        // Both the expected title and the printed text are compared after passing through
        // PrintingTests.Plain.
        Assert.Contains(PrintingTests.Plain(Texts.In(Texts.Arabic, "Final.IncomeTitle")), income);
        Assert.Contains(PrintingTests.Plain(S.Kernel.Chart.Get("6140").Name), income);

        using (PrintLanguage.Request(Texts.Arabic)) final.PrintBalanceSheet.Execute(null);
        var sheet = string.Concat(PrintingTests.Pages(final.LastPrinted!));
        Assert.Contains(PrintingTests.Plain(Texts.In(Texts.Arabic, "Final.BalanceSheetTitle")), sheet);
        Assert.Contains(PrintingTests.Plain(Texts.In(Texts.Arabic, "Final.TotalEquityAndLiabilities")), sheet);
    }

    [Fact]
    public void A_budget_is_set_per_account_against_the_actual_and_cleared_for_the_year()
    {
        Journal(Quiet, ("6140", "250", ""), ("6120", "100", ""), ("1110", "", "350"));
        var budget = Open<BudgetViewModel>("Budget");
        budget.YearText = Year.ToString();
        Assert.Equal(Texts.Format("Budget.None", Display.Isolate(budget.YearText)), budget.Summary);
        budget.Save.Execute(null);
        Assert.Equal(Texts.Get("Budget.ChooseRow"), budget.Error);

        budget.Selected = budget.Rows.Single(r => r.Code == "6140");
        budget.AmountText = "-5";
        budget.Save.Execute(null);
        Assert.Equal(Texts.Get("Voucher.AmountInvalid"), budget.Error);
        budget.AmountText = "1000";
        budget.Save.Execute(null);
        Assert.Null(budget.Error);
        budget.YearText = "x";
        budget.Selected = budget.Rows.Single(r => r.Code == "6120");
        Assert.Equal(Texts.Get("Budget.YearInvalid"), budget.Error);
        budget.YearText = Year.ToString();
        budget.AmountText = "500";
        budget.Save.Execute(null);
        var fees = budget.Rows.Single(r => r.Code == "6140");
        Assert.Equal((Money(1_000m), Money(250m)), (fees.Budget, fees.Actual));
        Assert.Equal(1_500m, S.Budgets.YearTotal("6140", Year) + S.Budgets.YearTotal("6120", Year));

        budget.Clear.Execute(null);
        Assert.Equal(Texts.Format("Budget.Cleared", Display.Isolate(budget.YearText)), budget.Info);
        Assert.False(S.Budgets.HasYear(Year));
        budget.Clear.Execute(null);
        Assert.Equal(Texts.Format("Budget.None", Display.Isolate(budget.YearText)), budget.Error);
    }

    [Fact]
    public void Period_comparison_cash_flow_and_vat_summary_report_the_year_s_activity()
    {
        // Posts 1,000 of cash revenue on the quiet day.
        Journal(Quiet, ("1110", "1000", ""), ("4110", "", "1000"));

        var compare = Open<PeriodComparisonViewModel>("PeriodComparison");
        (compare.FromText, compare.ToText) = (Display.Date(new DateOnly(Year, 6, 1)), Quiet);
        compare.Refresh.Execute(null);
        var revenue = compare.Rows.Single(r => r[0] == Texts.Get("Rep.Compare.Revenue"));
        // The slice takes columns 1 and 2: the first shows the 1,000 of revenue and the second
        // shows zero.
        Assert.Equal([Money(1_000m), "0"], revenue[1..3]);
        // A comparison needs its period, so an empty From date is refused.
        compare.FromText = "";
        compare.Refresh.Execute(null);
        Assert.Equal(Texts.Get("Rep.Compare.NeedsPeriod"), compare.Error);

        // Sums the signed line amounts of every entry that is not cancelled, for the given codes.
        // It gives the ledger's own figure to check the reports against.
        decimal Balance(params string[] codes) => S.Kernel.Ledger.Entries.Where(e => !e.IsCancelled)
            .SelectMany(e => e.Lines).Where(l => codes.Contains(l.AccountCode)).Sum(l => l.Signed);
        var cash = Open<CashFlowViewModel>("CashFlow");
        Assert.Null(cash.Error);
        // The closing cash row in column 3 must equal the combined ledger balance of 1110 and
        // 1120.
        Assert.Equal(Money(Balance("1110", "1120")), cash.Rows.Single(r => r[0] == Texts.Get("Rep.Cash.Closing"))[3]);

        var vat = Open<VatSummaryViewModel>("VatSummary");
        (vat.FromText, vat.ToText) = (Display.Date(new DateOnly(Year, 1, 1)), Display.Date(new DateOnly(Year, 12, 31)));
        vat.Refresh.Execute(null);
        Assert.Null(vat.Error);
        // The VAT summary for the whole year shows the negated ledger balance of 2410.
        Assert.Contains(Money(-Balance("2410")), vat.Summary);
    }

    [Fact]
    public void A_closed_period_refuses_postings_until_reopened_and_the_year_closes_after_its_preview()
    {
        var periods = Open<PeriodsViewModel>("PeriodClose");
        periods.ClosePeriod.Execute(null);
        // Closing with no month selected gives the choose-row message.
        Assert.Equal(Texts.Get("Print.ChooseRow"), periods.Error);
        periods.Selected = periods.Rows.Single(r => (r.Year, r.Month) == (Year, 6));
        periods.ClosePeriod.Execute(null);
        Assert.Null(periods.Error);
        Assert.True(periods.Selected!.IsClosed);

        var jv = Open<JournalVoucherViewModel>("JournalVoucher");
        var entries = S.Kernel.Ledger.Entries.Count;
        // Posting into the closed June is refused, and the entry count is unchanged.
        Post(jv, Quiet, ("6140", "250", ""), ("1110", "", "250"));
        Assert.NotNull(jv.Error);
        Assert.Equal(entries, S.Kernel.Ledger.Entries.Count);

        periods = Open<PeriodsViewModel>("PeriodClose");
        periods.Selected = periods.Rows.Single(r => (r.Year, r.Month) == (Year, 6));
        periods.ReopenPeriod.Execute(null);
        Assert.Null(periods.Error);
        // After June is reopened the same voucher posts. Journal itself asserts that no error
        // occurred.
        Journal(Quiet, ("6140", "250", ""), ("1110", "", "250"));

        periods.Year = Year;
        // The year-end preview names the year's last day.
        Assert.Contains(Display.Date(new DateOnly(Year, 12, 31)), periods.YearPreview);
        periods.CloseYear.Execute(null);
        // Closing the year requires the explicit confirmation flag.
        Assert.Equal(Texts.Get("Periods.ConfirmRequired"), periods.Error);
        periods.ConfirmYearClose = true;
        periods.CloseYear.Execute(null);
        Assert.Null(periods.Error);
        Assert.True(S.Periods.IsYearClosed(Year));
        // Every month of the year is now closed. The message quotes the year, the highest entry
        // number and the next year, and the page moves on to that next year.
        Assert.All(periods.Rows.Where(r => r.Year == Year), r => Assert.True(r.IsClosed));
        Assert.Equal(Texts.Format("Periods.YearClosed", Year, S.Kernel.Ledger.Entries.Max(e => e.Number), Year + 1), periods.Info);
        Assert.Equal(Year + 1, periods.Year);

        // The next year has nothing to close: no entry is posted, yet it counts as closed and the year after is offered.
        periods.ConfirmYearClose = true;
        // Confirmation is set again because the year close requires it on every run.
        periods.CloseYear.Execute(null);
        Assert.Equal(Texts.Format("Periods.YearClosedEmpty", Year + 1, Year + 2), periods.Info);
        Assert.Equal(Year + 2, periods.Year);
    }
}
