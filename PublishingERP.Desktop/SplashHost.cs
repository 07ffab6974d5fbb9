using System.Windows;
using System.Windows.Threading;
using PublishingERP.Desktop.Views;

namespace PublishingERP.Desktop;

/// <summary>The window the splash stands in while start-up runs: shown before anything can stall,
/// finished once the main window is up, dropped at once when start-up fails.</summary>
public sealed class SplashHost
{
    /// <summary>
    /// How long the bar takes to fill once the main window is up.
    /// </summary>
    private static readonly TimeSpan Finishing = TimeSpan.FromMilliseconds(350);

    private Window? _window;
    private SplashView? _view;

    public void Show(System.Windows.Media.FontFamily? font)
    {
        _view = new SplashView(font);
        _window = new Window
        {
            Content = _view,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowInTaskbar = false,
            Topmost = true,
        };
        _window.Show();
        _view.StartProgress();
    }

    /// <summary>Closes the splash at once, so a message box that follows is not hidden behind it.</summary>
    public void Abort()
    {
        // The splash is the only window yet: closing it must not end the program under the message
        // box; the caller shuts down itself, with its own exit code.
        if (System.Windows.Application.Current is { } app)
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        _window?.Close();
        _window = null;
    }

    /// <summary>Fills the bar, then closes the splash.</summary>
    public void Finish()
    {
        if (_window is not { } window || _view is null)
            return;
        _window = null;
        // The main window is up by now; the splash no longer needs to stay above it.
        window.Topmost = false;
        _view.Complete(Finishing);
        var timer = new DispatcherTimer { Interval = Finishing };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            window.Close();
        };
        timer.Start();
    }
}
