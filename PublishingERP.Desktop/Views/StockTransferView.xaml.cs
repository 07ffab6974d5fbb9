using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

/// <summary>WH-D1 — the inter-bin transfer input screen.</summary>
public partial class StockTransferView : UserControl
{
    /// <summary>
    /// Layout lives in XAML; no code-behind logic.
    /// </summary>
    public StockTransferView() => InitializeComponent();
}
