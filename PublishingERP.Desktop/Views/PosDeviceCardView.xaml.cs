/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

public partial class PosDeviceCardView : UserControl
{
    public PosDeviceCardView()
    {
        InitializeComponent();
    }
}
