/*
 * Expense invoice screen code-behind; construction only initializes its XAML layout.
 */
namespace PublishingERP.Desktop.Views;

public partial class ExpenseInvoiceView
{
    public ExpenseInvoiceView()
    {
        InitializeComponent();
    }
}
