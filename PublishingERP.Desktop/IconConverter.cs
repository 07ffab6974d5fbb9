using System.Globalization;
using System.Windows.Data;

namespace PublishingERP.Desktop;

/// <summary>
/// Looks an icon key the view models hand out ("Icon.Sales") up among the application's resources;
/// a key with no drawing shows nothing.
/// </summary>
public sealed class IconConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string key ? System.Windows.Application.Current?.TryFindResource(key) : null;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
