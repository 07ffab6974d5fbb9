using System.Windows;
using System.Windows.Controls;

namespace PublishingERP.Desktop.Views;

/// <summary>Hides the shortage / surplus / book qty / variance / value columns and the approve button in blind mode.</summary>
public partial class StocktakeView : UserControl
{
    public StocktakeView()
    {
        InitializeComponent();
        // Visibility is worked out only when the DataContext is replaced, so it follows the Blind
        // value the view model has at that moment.
        DataContextChanged += (_, _) =>
        {
            // A null or non-stocktake DataContext counts as not blind, so every column shows.
            Visibility visibility = DataContext is Presentation.StocktakeViewModel { Blind: true } ? Visibility.Collapsed : Visibility.Visible;
            ShortageColumn.Visibility = SurplusColumn.Visibility = BookColumn.Visibility
                = VarianceColumn.Visibility = ValueColumn.Visibility = visibility;
            // Approving is hidden together with the figures, so a blind count cannot be approved
            // from this screen.
            ApproveButton.Visibility = visibility;
        };
    }
}
