using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace PublishingERP.Desktop;

/// <summary>Draws a QR code's modules (PhonePairViewModel.Matrix, true = dark) as an image; the matrix
/// already carries the four-module quiet zone a scanner needs (QrCode.Encode). No matrix draws nothing.</summary>
public sealed class MatrixConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not bool[,] matrix)
            return null;
        var dark = new GeometryGroup();
        for (var y = 0; y < matrix.GetLength(0); y++)
            for (var x = 0; x < matrix.GetLength(1); x++)
                if (matrix[y, x])
                    dark.Children.Add(new RectangleGeometry(new Rect(x, y, 1, 1)));
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(Brushes.White, null,
            new RectangleGeometry(new Rect(0, 0, matrix.GetLength(1), matrix.GetLength(0)))));
        drawing.Children.Add(new GeometryDrawing(Brushes.Black, null, dark));
        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
