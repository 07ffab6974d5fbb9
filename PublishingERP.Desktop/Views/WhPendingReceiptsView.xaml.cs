using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

/// <summary>The pend board's third band: inward material whose voucher didn't land and whose accept pended.</summary>
public partial class WhPendingReceiptsView : UserControl
{
    /// <summary>
    /// Layout lives in XAML; no code-behind logic.
    /// </summary>
    public WhPendingReceiptsView() => InitializeComponent();
}
