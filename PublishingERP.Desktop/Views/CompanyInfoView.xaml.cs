/*
 * Company info screen code-behind that only initializes its XAML layout.
 */
using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

public partial class CompanyInfoView : UserControl
{
    public CompanyInfoView()
    {
        InitializeComponent();
    }
}
