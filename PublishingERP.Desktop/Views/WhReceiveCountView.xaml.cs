using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

/// <summary>Пересчёт — код за представлением; логика в <see cref="WhReceiveCountViewModel"/>.</summary>
public partial class WhReceiveCountView
{
    /// <summary>
    /// InitializeComponent builds the XAML tree; recount logic stays in the view model.
    /// </summary>
    public WhReceiveCountView() => InitializeComponent();
}
