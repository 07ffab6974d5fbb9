using System.Windows;

namespace PublishingERP.Desktop;

/// <summary>The one window: it shows ShellViewModel.Current, in the direction of the current language.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
