using System.Windows;
using System.Windows.Controls;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

public partial class CloudLoginView : UserControl
{
    /// <summary>
    /// The password is copied into the box whenever a CloudLoginViewModel becomes the data context;
    /// any other context leaves the box as it is.
    /// </summary>
    public CloudLoginView()
    {
        InitializeComponent();

        // Lozinku želimo sinhronizirati dvosmjerno bez PasswordBinding-a:
        // učitaj iz VM-a kad se VM postavi, premjesti u VM na svaku promjenu
        // polja.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is CloudLoginViewModel vm) Password.Password = vm.Password;
        };
    }

    /// <summary>
    /// Pushes every edit of the box into the view model, ignoring edits while no
    /// CloudLoginViewModel is set.
    /// </summary>
    private void OnPassword(object sender, RoutedEventArgs e)
    {
        if (DataContext is CloudLoginViewModel vm) vm.Password = Password.Password;
    }
}
