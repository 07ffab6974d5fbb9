using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PublishingERP.Presentation;

namespace PublishingERP.Desktop.Views;

/// <summary>
/// The branded splash: the version line and a progress bar that eases toward "almost done"
/// and completes at launch.
/// </summary>
public partial class SplashView : UserControl
{
    /// <summary>
    /// The optional font overrides the inherited family; with null the control keeps the family it
    /// would otherwise inherit.
    /// </summary>
    public SplashView(FontFamily? font = null)
    {
        InitializeComponent();
        // Set after InitializeComponent so the direction follows the current text language rather
        // than the XAML default.
        FlowDirection = Texts.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        if (font is not null)
        {
            FontFamily = font;
        }

        Version v = App.AppVersion;
        // Major.Minor.Build; an unset Build (-1) shows as 0.
        VersionText.Text = Texts.Format("Brand.Version", Display.Isolate($"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}"));
    }

    /// <summary>Slowly grows the bar toward 90%.</summary>
    public void StartProgress()
    {
        // Stops at 0.9, not 1, so the bar never looks finished before Complete runs.
        // ExponentialEase out covers most of the distance early, then slows.
        DoubleAnimation fill = new(0, 0.9, TimeSpan.FromSeconds(4)) { EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 3 } };
        BarScale.BeginAnimation(ScaleTransform.ScaleXProperty, fill);
    }

    /// <summary>Finishes the bar (eases to 100%) — called right before the splash is dismissed.</summary>
    public void Complete(TimeSpan duration)
    {
        // While the start animation runs, ScaleX reads the animated value, so the finish continues
        // from where the bar is instead of jumping. At 2 s it might be about 0.8, easing to 1.
        double from = BarScale.ScaleX;
        DoubleAnimation fill = new(from, 1, duration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        // Starting an animation on the same property replaces the running 0-to-0.9 one, so the two
        // never compete.
        BarScale.BeginAnimation(ScaleTransform.ScaleXProperty, fill);
    }
}
