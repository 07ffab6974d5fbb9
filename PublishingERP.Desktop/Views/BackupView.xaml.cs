/*
 * Copies the server password from the password box into the BackupViewModel each time its handler
 * runs.
 */
using System.Windows;
using System.Windows.Controls;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

/// <summary>PasswordBox-ės PasswordProperty nėra DP — kortelės surišimas į ViewModel'į čia.</summary>
public partial class BackupView : UserControl
{
    public BackupView()
    {
        InitializeComponent();
    }

    private void OnServerPassword(object sender, RoutedEventArgs e)
    {
        // With no BackupViewModel as data context the value is dropped until the box changes
        // again.
        if (DataContext is BackupViewModel vm)
            vm.ServerPassword = ServerPassword.Password;
    }
}
