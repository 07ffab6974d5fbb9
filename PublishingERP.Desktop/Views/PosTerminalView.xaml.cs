using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

public partial class PosTerminalView : UserControl
{
    public PosTerminalView()
    {
        InitializeComponent();
        // The scanner doubles as a keyboard: focus lands in its field whenever
        // the view appears, so the barcode reaches it without clicking.
        Loaded += (_, _) => ScanBox.Focus();
        // Loaded covers the first display only; BeginInvoke defers focusing until the view is
        // actually shown and can take focus.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) Dispatcher.BeginInvoke(() => ScanBox.Focus());
        };
    }
}
