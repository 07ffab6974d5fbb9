using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

/// <summary>The bin-wise live stock balance table.</summary>
public partial class StockBalancesView : UserControl
{
    /// <summary>
    /// Layout lives in XAML; no code-behind logic.
    /// </summary>
    public StockBalancesView() => InitializeComponent();
}
