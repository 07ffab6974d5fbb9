/*
 * Gives a PrintSetupViewModel desktop services when it becomes the data context: a picker for PNG
 * or JPG images, and a runner that does work off the UI thread.
 */
using PublishingERP.Presentation;

using System.Threading.Tasks;
using Microsoft.Win32;
using System.Windows.Controls;

namespace PublishingERP.Desktop.Views
{
    public partial class PrintSetupView : UserControl
    {
        public PrintSetupView()
        {
            InitializeComponent();
            DataContextChanged += (_, e) =>
            {
                if (e.NewValue is not PrintSetupViewModel vm) return;
                vm.PickFile = Pick;
                // The work runs on a pool thread and returns an action, which is queued to the UI
                // thread without waiting.
                vm.RunInBackground = work =>
                    Task.Run(() =>
                    {
                        var apply = work();                      // العمل يُنفَّذ هنا
                        Dispatcher.BeginInvoke(apply);           // والواجهة تُحدَّث هناك
                    });
            };
        }

        private static string? Pick()
        {
            var dlg = new OpenFileDialog { Filter = "PNG, JPG|*.png;*.jpg;*.jpeg", CheckFileExists = true };
            // Null means the dialog was cancelled.
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }
    }
}
