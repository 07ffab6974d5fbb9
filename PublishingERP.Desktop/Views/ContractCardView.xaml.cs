/*
 * Contract card screen code-behind; construction only initializes its XAML layout.
 */
namespace PublishingERP.Desktop.Views;

public partial class ContractCardView
{
    public ContractCardView()
    {
        InitializeComponent();
    }
}
