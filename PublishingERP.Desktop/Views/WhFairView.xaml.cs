using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

/// <summary>The Fair warehouse's challan-bound goods-return lifecycle screen.</summary>
public partial class WhFairView : UserControl
{
    /// <summary>
    /// Layout lives in XAML; no code-behind logic.
    /// </summary>
    public WhFairView() => InitializeComponent();
}
