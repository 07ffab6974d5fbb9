using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

/// <summary>Trial balance — per-account debit/credit positions.</summary>
public partial class TrialBalanceView : UserControl
{
    /// <summary>
    /// Layout lives in XAML; no code-behind logic.
    /// </summary>
    public TrialBalanceView() => InitializeComponent();
}
