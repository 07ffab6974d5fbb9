using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

/// <summary>The outward dispatch pend board.</summary>
public partial class WhPendingIssuesView : UserControl
{
    /// <summary>
    /// Layout lives in XAML; no code-behind logic.
    /// </summary>
    public WhPendingIssuesView() => InitializeComponent();
}
