using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

public partial class AboutView
{
    public AboutView()
    {
        InitializeComponent();
        // The view model is wired only when it arrives, and a non-AboutViewModel context is
        // ignored.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is not AboutViewModel vm) return;
            // الحافظة والمتصفّح من كود الواجهة; الطبقات تدير الإجراء فقط. ومربّع كلمة السرّ يُمسح
            // هنا كلما تغيّرت حالة نافذة المطوّر أو رسالة خطئها، ويأخذ التركيز عند فتحها.
            vm.CopyToClipboard = text => Clipboard.SetText(text);
            vm.OpenLink = Open;
            vm.PropertyChanged += (_, p) =>
            {
                // Changes to any other property leave the typed password in place.
                if (p.PropertyName is not (nameof(vm.IsDevPromptOpen) or nameof(vm.DevError))) return;
                DevPassword.Clear();
                // Deferred, because the box may not be visible yet when the flag flips, and Focus
                // would fail then.
                if (vm.IsDevPromptOpen) Dispatcher.BeginInvoke(() => DevPassword.Focus());
            };
        };
    }

    private void OnDevPassword(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password cannot be bound, so each change is copied to the view model by
        // hand.
        if (DataContext is AboutViewModel vm) vm.DevPassword = DevPassword.Password;
    }

    private void OnDevKey(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (DataContext is not AboutViewModel vm) return;
        // Marked handled so Enter and Escape do not also reach the window's default or cancel
        // buttons.
        if (e.Key == Key.Enter) { vm.UnlockDeveloper.Execute(null); e.Handled = true; }
        else if (e.Key == Key.Escape) { vm.CancelDevPrompt.Execute(null); e.Handled = true; }
    }

    private void OnLink(object sender, RequestNavigateEventArgs e)
    {
        Open(e.Uri.AbsoluteUri);
        e.Handled = true;
    }

    /// <summary>Open a brand link in the default browser. Best effort: on a locked-down machine
    /// the link still shows underlined and can be copied by hand.</summary>
    private static void Open(string link)
    {
        // Every failure is swallowed, so a blocked shell launch never reaches the user as an
        // error.
        try { Process.Start(new ProcessStartInfo(link) { UseShellExecute = true }); }
        catch (Exception) { }
    }
}
