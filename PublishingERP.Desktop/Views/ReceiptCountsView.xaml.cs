/*
 * Code-behind whose only work is loading the layout defined in XAML.
 */
using System.Windows.Controls;

namespace PublishingERP.Desktop.Views
{
    public partial class ReceiptCountsView : UserControl
    {
        public ReceiptCountsView() => InitializeComponent();
    }
}
