using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

/// <summary>Заявка на списание — код за представлением; логика в <see cref="WhWriteOffRequestViewModel"/>.</summary>
public partial class WhWriteOffRequestView
{
    /// <summary>
    /// InitializeComponent builds the XAML tree; the DataContext supplies all request state.
    /// </summary>
    public WhWriteOffRequestView() => InitializeComponent();
}
