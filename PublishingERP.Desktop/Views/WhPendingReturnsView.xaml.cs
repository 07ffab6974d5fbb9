namespace PublishingERP.Desktop.Views;

/// <summary>Страница «Ждёт возврата» — код за представлением; данные живут в <see cref="PublishingERP.Presentation.WhPendingReturnsViewModel"/>.</summary>
public partial class WhPendingReturnsView
{
    /// <summary>
    /// InitializeComponent builds the XAML tree; the view holds no state, the data comes from its
    /// DataContext.
    /// </summary>
    public WhPendingReturnsView() => InitializeComponent();
}
