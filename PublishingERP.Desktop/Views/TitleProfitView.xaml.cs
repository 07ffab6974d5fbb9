using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

/// <summary>Title profit card — this title's own revenue / COGS / returns / promo / direct-cost margin.</summary>
public partial class TitleProfitView : UserControl
{
    /// <summary>
    /// Layout lives in XAML; no code-behind logic.
    /// </summary>
    public TitleProfitView() => InitializeComponent();
}
