/*
 * Code-behind that does nothing beyond loading its XAML-defined layout.
 */
using System.Windows.Controls;

namespace PublishingERP.Desktop.Views
{
    public partial class PurchaseReturnView : UserControl
    {
        public PurchaseReturnView() => InitializeComponent();
    }
}
