/*
 * Hands an ItemCardViewModel data context a cover picker and a way to run slow work off the UI
 * thread.
 */
using PublishingERP.Presentation;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace PublishingERP.Desktop.Views;

public partial class ItemCardView : UserControl
{
    public ItemCardView()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is not ItemCardViewModel vm) return;
            vm.PickCover = () => CoversView.PickOne();
            vm.RunInBackground = work =>
                _ = Task.Run(() =>
                {
                    // The work runs on a pool thread, and the action it returns is queued back
                    // onto the UI dispatcher.
                    var apply = work();
                    Dispatcher.BeginInvoke(apply);
                });
        };
    }
}
