/*
 * Edition cost screen code-behind; the constructor only initializes its XAML layout.
 */
using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

public partial class EditionCostView : UserControl
{
    public EditionCostView()
    {
        InitializeComponent();
    }
}
