using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

/// <summary>The small "and co." vendor mark.</summary>
public partial class VendorMark : UserControl
{
    /// <summary>
    /// Layout lives in XAML; no code-behind logic.
    /// </summary>
    public VendorMark() => InitializeComponent();
}
