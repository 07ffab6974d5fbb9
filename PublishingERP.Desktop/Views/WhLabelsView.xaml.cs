using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

/// <summary>Bin and carton QR-label batch print triggers.</summary>
public partial class WhLabelsView : UserControl
{
    /// <summary>
    /// Layout lives in XAML; no code-behind logic.
    /// </summary>
    public WhLabelsView() => InitializeComponent();
}
