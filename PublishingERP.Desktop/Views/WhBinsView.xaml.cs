using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

/// <summary>WH.4 — the bin/rack master table and its desk print sheets.</summary>
public partial class WhBinsView : UserControl
{
    /// <summary>
    /// Layout lives in XAML; no code-behind logic.
    /// </summary>
    public WhBinsView() => InitializeComponent();
}
