/*
 * Logic-free code-behind; the constructor just builds the XAML-declared layout.
 */
using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

/// <summary>Per-carton unpack / refold.</summary>
public partial class WhCartonsView : UserControl
{
    public WhCartonsView() => InitializeComponent();
}
