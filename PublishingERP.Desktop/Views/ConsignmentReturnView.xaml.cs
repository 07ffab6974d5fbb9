/*
 * Consignment return screen code-behind; construction only initializes its XAML layout.
 */
namespace PublishingERP.Desktop.Views;

public partial class ConsignmentReturnView
{
    public ConsignmentReturnView()
    {
        InitializeComponent();
    }
}
