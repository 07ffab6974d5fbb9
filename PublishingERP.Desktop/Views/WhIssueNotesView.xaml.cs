using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

/// <summary>The DC-first sale dispatch screen.</summary>
public partial class WhIssueNotesView : UserControl
{
    /// <summary>
    /// Layout lives in XAML; no code-behind logic.
    /// </summary>
    public WhIssueNotesView() => InitializeComponent();
}
