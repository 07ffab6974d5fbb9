/*
 * Passes the password typed in the view into the server admin view model.
 */
using PublishingERP.Presentation;

using System.Windows;
using System.Windows.Controls;

namespace PublishingERP.Desktop.Views
{
    public partial class ServerAdminView : UserControl
    {
        public ServerAdminView()
        {
            InitializeComponent();
        }

        private void OnPassword(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password cannot be bound, so it is copied by hand. Nothing happens
            // without a matching view model.
            if (DataContext is ServerAdminViewModel vm) vm.Password = Password.Password;
        }
    }
}
