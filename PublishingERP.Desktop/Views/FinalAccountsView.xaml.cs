/*
 * Final accounts screen code-behind; construction only initializes its XAML layout.
 */
namespace PublishingERP.Desktop.Views;

public partial class FinalAccountsView
{
    public FinalAccountsView()
    {
        InitializeComponent();
    }
}
