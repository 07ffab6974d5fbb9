using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

/// <summary>Списание с полки — код за представлением; логика в <see cref="WriteOffViewModel"/>.</summary>
public partial class WriteOffView
{
    /// <summary>
    /// InitializeComponent builds the XAML tree; write-off logic stays in the view model.
    /// </summary>
    public WriteOffView() => InitializeComponent();
}
