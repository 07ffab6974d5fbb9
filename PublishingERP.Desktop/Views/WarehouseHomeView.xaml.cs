using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

/// <summary>The warehouse command centre surface.</summary>
public partial class WarehouseHomeView : UserControl
{
    /// <summary>
    /// Layout lives in XAML; no code-behind logic.
    /// </summary>
    public WarehouseHomeView() => InitializeComponent();
}
