/*
 * Converts a boolean right-to-left flag into a WPF FlowDirection for data binding, and back again.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PublishingERP.Desktop;

/// <summary>Turns a right-to-left flag (ShellViewModel.IsRightToLeft) into the window's FlowDirection.</summary>
public sealed class FlowDirectionConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true gives RightToLeft, so false, null or any other value falls to LeftToRight.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is FlowDirection.RightToLeft;
}
