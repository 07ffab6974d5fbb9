/*
 * Code-behind that only loads its markup, adding no logic of its own.
 */
using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

public partial class CloudActivationView : UserControl
{
    public CloudActivationView() => InitializeComponent();
}
