/*
 * Mirrors the password between a PasswordBox and a LoginViewModel. The box is filled from the
 * model whenever the data context changes, and the OnPassword handler copies the box back into the
 * model.
 */
using System.Windows.Controls;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
        // keep the PasswordBox (write-only control) in sync with the ViewModel
        DataContextChanged += (_, _) =>
        {
            if (DataContext is LoginViewModel vm) Password.Password = vm.Password;
        };
    }

    private void OnPassword(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is LoginViewModel vm) vm.Password = Password.Password;
    }
}
