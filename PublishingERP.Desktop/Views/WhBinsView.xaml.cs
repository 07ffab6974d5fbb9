using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

/// <summary>The bin/rack master table and its desk print sheets.</summary>
public partial class WhBinsView : UserControl
{
    /// <summary>
    /// Layout lives in XAML; no code-behind logic.
    /// </summary>
    public WhBinsView() => InitializeComponent();
}
