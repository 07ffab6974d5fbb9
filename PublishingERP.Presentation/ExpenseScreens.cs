/*
 * Builds the expense register once, when the view model is created. It reads the expenses from the
 * session's ledger, turns each one into a row of display strings and adds net and total sums to a
 * summary line. Nothing reloads afterward, so later postings only appear in a new instance.
 */
namespace PublishingERP.Presentation;

/// <summary>One row of the expense register.</summary>
public sealed record ExpenseRegisterRow(
    string Number,
    string Date,
    string Payment,
    string Party,
    string Description,
    string Net,
    string Tax,
    string Total,
    long Entry);

/// <summary>Every posted expense, for the register.</summary>
public sealed class ExpenseRegisterViewModel : PageViewModel
{
    public ExpenseRegisterViewModel(ErpSession s)
    {
        var d = s.Currency.Decimals;
        var expenses = s.ExpenseInvoices.Expenses(s.Kernel.Ledger);

        // An expense without a supplier code gets an empty party cell and skips the name lookup.
        Rows = expenses.Select(r => new ExpenseRegisterRow(
            r.Number, Display.Date(r.Date),
            Texts.Get(r.IsCash ? "Purchase.Payment.Cash" : "Purchase.Payment.Credit"),
            r.SupplierCode is null ? "" : VoucherText.PartyName(s, r.SupplierCode),
            DataText.Of(r.Description),
            Display.Money(r.Net, d), Display.Money(r.Tax, d), Display.Money(r.Total, d),
            r.EntryNumber)).ToList();

        // Both sums use the same currency decimals as the row cells, so the summary and the rows
        // show the same precision.
        Summary = Texts.Format("Expense.RegisterSummary",
            expenses.Count,
            VoucherText.Total(expenses.Sum(r => r.Net), d),
            VoucherText.Total(expenses.Sum(r => r.Total), d));
    }

    public IReadOnlyList<ExpenseRegisterRow> Rows { get; }
    public string Summary { get; }
    public string Hint => Texts.Get("Expense.RegisterHint");
}
