using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

/// <summary>Заявки на списание — код за представлением; логика в <see cref="WriteOffRequestsViewModel"/>.</summary>
public partial class WriteOffRequestsView
{
    /// <summary>
    /// InitializeComponent builds the XAML tree; the list logic stays in the view model.
    /// </summary>
    public WriteOffRequestsView() => InitializeComponent();
}
