/*
 * Holds no behaviour; InitializeComponent builds the whole screen from its markup.
 */
using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

/// <summary>Voucher register — recent vouchers.</summary>
public partial class VoucherRegisterView : UserControl
{
    public VoucherRegisterView() => InitializeComponent();
}
