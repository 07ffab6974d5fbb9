/*
 * Invoice register screen code-behind; construction only initializes its XAML layout.
 */
namespace PublishingERP.Desktop.Views;

public partial class InvoiceRegisterView
{
    public InvoiceRegisterView()
    {
        InitializeComponent();
    }
}
