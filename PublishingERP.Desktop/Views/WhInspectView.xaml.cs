/*
 * Only the constructor's InitializeComponent call, which builds the screen from XAML.
 */
using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

/// <summary>WH-D2 — receipt QC inspection.</summary>
public partial class WhInspectView : UserControl
{
    public WhInspectView() => InitializeComponent();
}
