/*
 * Consignment sale screen code-behind; construction only initializes its XAML layout.
 */
namespace PublishingERP.Desktop.Views;

public partial class ConsignmentSaleView
{
    public ConsignmentSaleView()
    {
        InitializeComponent();
    }
}
