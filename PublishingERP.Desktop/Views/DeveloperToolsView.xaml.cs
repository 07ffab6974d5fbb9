using System.Windows;
using System.Windows.Controls;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

public partial class DeveloperToolsView : UserControl
{
    public DeveloperToolsView()
    {
        InitializeComponent();
    }

    // PasswordBox se ne može vezati, pa se lozinka prenosi u VM na svaku
    // promjenu polja.
    private void OnServerPassword(object sender, RoutedEventArgs e)
    {
        // Copied on every change because the server password cannot be bound from the PasswordBox.
        if (DataContext is DeveloperToolsViewModel vm) vm.ServerPassword = ServerPassword.Password;
    }
}
