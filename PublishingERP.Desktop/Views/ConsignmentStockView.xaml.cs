/*
 * Consignment stock screen code-behind; the constructor only initializes the XAML layout, nothing
 * more.
 */
using System.Windows;
using System.Windows.Controls;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

public partial class ConsignmentStockView : UserControl
{
    public ConsignmentStockView()
    {
        InitializeComponent();
    }
}
