/*
 * Copies the password and its confirmation from the view's password boxes into the setup view
 * model, one handler for each box.
 */
using PublishingERP.Presentation;

using System.Windows;
using System.Windows.Controls;

namespace PublishingERP.Desktop.Views
{
    public partial class SetupView : UserControl
    {
        public SetupView()
        {
            InitializeComponent();
        }

        private void OnPassword(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password cannot be bound, so the value is copied here.
            if (DataContext is SetupViewModel vm) vm.Password = Password.Password;
        }

        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            // Nothing is copied when the data context is not a SetupViewModel.
            if (DataContext is SetupViewModel vm) vm.PasswordConfirm = Confirm.Password;
        }
    }
}
