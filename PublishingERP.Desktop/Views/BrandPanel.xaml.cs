using System.Windows.Controls;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

public partial class BrandPanel : UserControl
{
    public BrandPanel()
    {
        InitializeComponent();
        // The build number is -1 when it is not set, so Math.Max shows it as 0.
        var v = App.AppVersion; // patch is part of it — unknown shows as 0
        // Isolated so the Latin version number keeps its order inside right-to-left text.
        VersionText.Text = Texts.Format("Brand.Version", Display.Isolate(
            $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}"));
    }
}
