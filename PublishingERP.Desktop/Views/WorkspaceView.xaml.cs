using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

/// <summary>Рабочий стол — код за представлением; логика в <see cref="WorkspaceViewModel"/>.</summary>
public partial class WorkspaceView
{
    public WorkspaceView()
    {
        // Must run first: SearchBox is created by InitializeComponent and is null before it.
        InitializeComponent();

        // При любом открытии поиска — мгновенно в поле поиска (без мыши).
        SearchBox.IsVisibleChanged += (_, e) =>
        {
            // Only on becoming visible; hiding leaves focus alone. Focus is deferred to Input
            // priority because a control that has only just turned visible may not accept focus
            // yet.
            if (e.NewValue is true)
                Dispatcher.BeginInvoke(DispatcherPriority.Input, () => SearchBox.Focus());
        };
    }

    /// <summary>Клик мимо палетки закрывает её; клик по самой палетке не закрывает.</summary>
    private void SearchScrim_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only a hit on the scrim itself counts; clicks bubbling up from the palette have another
        // OriginalSource.
        if (ReferenceEquals(e.OriginalSource, SearchScrim) && DataContext is WorkspaceViewModel vm)
            vm.CloseSearch.Execute(null);
    }
}
