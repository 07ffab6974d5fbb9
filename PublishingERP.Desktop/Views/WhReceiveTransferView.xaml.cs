using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

/// <summary>Перемещение по сканерам — код за представлением; логика в <see cref="WhReceiveTransferViewModel"/>.</summary>
public partial class WhReceiveTransferView
{
    /// <summary>
    /// InitializeComponent builds the XAML tree; the DataContext supplies all transfer state.
    /// </summary>
    public WhReceiveTransferView() => InitializeComponent();
}
