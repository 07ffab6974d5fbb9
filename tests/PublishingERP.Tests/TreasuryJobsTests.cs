/*
 * Drives the cashier's treasury pages through the view models of an Office loaded with the sample
 * company, and checks both what each page shows and what reaches the ledger. Vouchers are posted
 * on one quiet day, so the day's reports hold only what a test posts. Bank statements are written
 * as CSV files into the folder the constructor gets from PrintIntoFolder, and then the
 * reconciliation page reads them. Each test starts from the constructor's fresh state, and Dispose
 * releases the office afterwards.
 */
using PublishingERP.Domain;
using PublishingERP.Presentation;
using PublishingERP.Printing;

namespace PublishingERP.Tests;

/// <summary>
/// The treasury jobs as a cashier does them on the sample company: receipt and payment vouchers and
/// their register, the bank statement matched against the cash account, and the treasury reports.
/// </summary>
public sealed class TreasuryJobsTests : IDisposable
{
    private readonly Office _office = new();
    private readonly string _folder;

    public TreasuryJobsTests()
    {
        DemoData.Populate(_office.Session);
        // Keeps the folder returned by PrintIntoFolder; the bank tests write their statement files
        // into it.
        _folder = _office.PrintIntoFolder();
    }

    public void Dispose() => _office.Dispose();

    private ErpSession S => _office.Session;
    private string Money(decimal v) => Display.Money(v, S.Currency.Decimals);
    /// <summary>
    /// Takes the earliest year among the calendar's periods, so every date a test builds falls
    /// inside the sample year rather than in the current one.
    /// </summary>
    private DateOnly Day(int month, int day) => new(S.Kernel.Calendar.Periods.Min(p => p.Year), month, day);
    /// <summary>A day of the sample year with no sample activity, so the day's reports hold only what a test posts.</summary>
    private string Quiet => Display.Date(Day(6, 15));

    /// <summary>Fills a voucher page for a party as a cashier does and saves it.</summary>
    private CashVoucherViewModel Voucher(string kind, string party, string amount)
    {
        var page = _office.Open<CashVoucherViewModel>(kind + "Voucher");
        // Picks the party by its code, which must appear exactly once among the page's parties or
        // Single throws.
        page.Party = page.Parties.Single(p => p.Value == party);
        page.DateText = Quiet;
        page.AmountText = amount;
        page.Description = "دفعة " + party;
        // Save must leave no error, because callers read the ledger and the reports on the
        // assumption that the voucher is posted.
        page.Save.Execute(null);
        Assert.Null(page.Error);
        return page;
    }

    [Fact]
    public void Receipt_and_payment_vouchers_post_to_the_cash_account_and_the_register_lists_and_prints_them()
    {
        var receipt = Voucher("Receipt", "CUS-001", "2,500");
        // The amount typed with a thousands separator is read as 2,500 and shown back in the
        // currency's format in the first row of the page's list.
        Assert.Equal(Money(2_500m), receipt.Rows[0].Amount);
        var payment = Voucher("Payment", "SUP-PRESS", "3000");

        // The last two ledger entries are the two vouchers just saved; keeping only their lines on
        // the treasury account leaves one line from each.
        var cash = S.Kernel.Ledger.Entries.TakeLast(2).SelectMany(e => e.Lines).Where(l => l.AccountCode == receipt.Treasury!.Code).ToList();
        // In posting order, the receipt adds +2,500 to cash and the payment takes −3,000 from it.
        Assert.Equal([2_500m, -3_000m], cash.Select(l => l.Signed));

        // A blank amount is refused and the list stays as it was.
        var rows = payment.Rows.Count;
        payment.Save.Execute(null);
        Assert.Equal(Texts.Get("Voucher.AmountInvalid"), payment.Error);
        Assert.Equal(rows, payment.Rows.Count);

        var register = _office.Open<VoucherRegisterViewModel>("VoucherRegister");
        // The payment, saved second, lists above the receipt.
        Assert.Equal([Texts.Get("Voucher.Type.PAY"), Texts.Get("Voucher.Type.RCV")], register.Rows.Take(2).Select(r => r.Type));
        register.PrintSelected.Execute(null);
        // Printing with no row chosen is refused.
        Assert.Equal(Texts.Get("Print.ChooseRow"), register.Error);
        register.Selected = register.Rows[1];
        register.OpenSelected.Execute(null);
        // Opening the chosen row shows an entry edit dialog, and the document behind that dialog
        // must carry the same journal entry number as the row's Entry column.
        Assert.Equal(register.Rows[1].Entry, S.Kernel.Documents.Get(Assert.IsType<EntryEditViewModel>(_office.Workspace.Dialog!.Content).DocumentId!).JournalEntryNumber);
        register.PrintSelected.Execute(null);
        Assert.Null(register.Error);
        // Joins the text of every printed page, so the checks below can find the voucher number
        // and the amount anywhere in it.
        var text = string.Concat(PrintingTests.Pages(register.LastPrinted!));
        Assert.Contains(register.Rows[1].Number, text);
        Assert.Contains(Money(2_500m), text);
    }

    [Fact]
    public void Bank_reconciliation_matches_a_statement_file_against_the_cash_account_within_the_tolerance()
    {
        var page = _office.Open<BankReconciliationViewModel>("BankReconciliation");
        // The account is set but there is no statement path yet, so matching stops at the missing
        // path.
        page.AccountCode = "1120";
        page.Match.Execute(null);
        Assert.Equal(Texts.Get("Bank.PathRequired"), page.Error);

        var file = Path.Combine(_folder, "statement.csv");
        File.WriteAllText(file, $"""
            date,reference,description,debit,credit
            {Day(4, 10):yyyy-MM-dd},TR-1,تحويل من الموزع,15000,0
            {Day(4, 17):yyyy-MM-dd},CH-7,شيك المطبعة,0,12000
            {Day(4, 20):yyyy-MM-dd},FEE,عمولة البنك,0,50
            """);
        page.StatementPath = file;
        page.FromText = Display.Date(Day(4, 1));
        page.ToText = Display.Date(Day(4, 30));
        // A negative tolerance is refused.
        page.ToleranceText = "-1";
        page.Match.Execute(null);
        Assert.Equal(Texts.Get("Bank.ToleranceInvalid"), page.Error);

        page.ToleranceText = "2";
        // Browse takes its path from the PickFile delegate instead of a file dialog, and the
        // summary checked next follows from it without another Match call.
        page.PickFile = () => file;
        page.Browse.Execute(null);
        Assert.Null(page.Error);
        // The cheque cleared two days after the payment; the fee is in the bank only, the author's
        // payment of the 30th in the books only.
        Assert.Equal(Texts.Format("Bank.Summary", 4, 2, 1, 1), page.Summary);
        // The transfer and the cheque each pair with a book line; with a tolerance of 2, the
        // cheque two days late still matches.
        Assert.Equal(2, page.Rows.Count(r => r.IsMatched));
    }

    [Fact]
    public void Treasury_movement_and_receipts_and_payments_show_the_day_s_vouchers()
    {
        Voucher("Receipt", "CUS-001", "2500");
        Voucher("Receipt", "D01", "700");
        Voucher("Payment", "SUP-PRESS", "3000");

        var movement = _office.Open<TreasuryMovementViewModel>("TreasuryMovement");
        (movement.FromText, movement.ToText) = (Quiet, Quiet);
        movement.Refresh.Execute(null);
        Assert.Null(movement.Error);
        var cash = movement.Rows.Single(r => r[0] == "1110");
        // Columns 3 and 4 of the cash account's row hold the day's receipts, 2,500 + 700 = 3,200,
        // and its one payment of 3,000.
        Assert.Equal([Money(3_200m), Money(3_000m)], cash[3..5]);

        var parties = _office.Open<ReceiptsPaymentsViewModel>("ReceiptsPayments");
        (parties.FromText, parties.ToText) = (Quiet, Quiet);
        parties.Refresh.Execute(null);
        Assert.Null(parties.Error);
        // Each party with a voucher on the quiet day gives one row, in this order.
        Assert.Equal(["SUP-PRESS", "CUS-001", "D01"], parties.Rows.Select(r => r[0]));
        // The customer has only a 2,500 receipt, so its row reads 2,500, zero and 2,500 in columns
        // 3 to 5.
        Assert.Equal([Money(2_500m), "0", Money(2_500m)], parties.Rows[1][3..6]);
    }

    [Fact]
    public void A_voucher_needs_a_counter_account_other_than_its_treasury_and_a_statement_one_amount_a_line()
    {
        var receipt = _office.Open<CashVoucherViewModel>("ReceiptVoucher");
        var rows = receipt.Rows.Count;
        // Choosing the treasury account itself as the counter account must be refused, and no row
        // may be added.
        receipt.Account = receipt.Accounts.Single(a => a.Code == receipt.Treasury!.Code);
        receipt.AmountText = "100";
        receipt.Save.Execute(null);
        Assert.Equal("حساب النقدية والحساب المقابل حساب واحد.", receipt.Error);
        Assert.Equal(rows, receipt.Rows.Count);

        var page = _office.Open<BankReconciliationViewModel>("BankReconciliation");
        page.StatementPath = Path.Combine(_folder, "statement.csv");
        File.WriteAllText(page.StatementPath, $"{Day(4, 10):yyyy-MM-dd},TR-1,تحويل,15000,20\n");
        page.Match.Execute(null);
        Assert.Equal("السطر 1: مبلغ في المدين أو في الدائن، لا فيهما.", page.Error);
        File.Delete(page.StatementPath);
        // With the file deleted, the same path gives the file-missing message, which names the
        // path.
        page.Match.Execute(null);
        Assert.Equal(Texts.Format("Bank.FileMissing", page.StatementPath), page.Error);
    }
}
