/*
 * Connection screen code-behind that loads its XAML and passes typed passwords one way into the
 * view model.
 */
using System.Windows;
using System.Windows.Controls;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

public partial class ConnectionView : UserControl
{
    public ConnectionView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Each time this runs, the box's current text becomes the ConnectionViewModel's Password;
    /// other DataContexts are ignored.
    /// </summary>
    private void OnPassword(object sender, RoutedEventArgs e)
    {
        if (DataContext is ConnectionViewModel vm) vm.Password = Password.Password;
    }
}
