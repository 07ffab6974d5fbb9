namespace PublishingERP.Desktop.Views;

/// <summary>Сборка заказов — код за представлением; логика живёт в <see cref="PublishingERP.Presentation.WhPickViewModel"/>.</summary>
public partial class WhPickView
{
    /// <summary>
    /// InitializeComponent builds the XAML tree; picking logic stays in the view model.
    /// </summary>
    public WhPickView() => InitializeComponent();
}
