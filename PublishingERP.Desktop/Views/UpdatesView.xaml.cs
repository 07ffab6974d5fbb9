/*
 * Code-behind that only loads its XAML layout in the constructor.
 */
using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

/// <summary>The network update screen.</summary>
public partial class UpdatesView : UserControl
{
    public UpdatesView() => InitializeComponent();
}
