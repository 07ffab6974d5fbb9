/*
 * Turns cover image bytes into a small JPEG. The first decoded frame is scaled down to at most
 * Width pixels wide. Any pixel format other than 24- or 32-bit BGR is flattened onto white. The
 * result is encoded at quality 85. Decoder failures are rethrown as NotSupportedException, so
 * callers can treat an unreadable picture as bad input instead of a crash.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PublishingERP.Desktop
{
    /// <summary>تعديل صور الأغلفة: تصغير إلى عرض أقصى ثابت وترميز JPEG بجودة مضبوطة، ليبقى غلاف كل كتاب ملفاً صغيراً.</summary>
    public static class CoverImaging
    {
        /// <summary>
        /// Maximum output width in pixels. Only wider images are scaled; narrower ones keep their
        /// size.
        /// </summary>
        public const int Width = 600;

        public static byte[] ToJpeg(byte[] original)
        {
            try
            {
                using var stream = new MemoryStream(original);
                // OnLoad caching reads all pixels before the using stream is disposed. Only the
                // first frame of a multi-frame file is used.
                BitmapSource frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                BitmapSource picture = frame;
                if (frame.PixelWidth > Width)
                {
                    // The same factor on both axes keeps the aspect ratio: a 1500×2250 image gives
                    // scale 0.4 and becomes 600×900.
                    double scale = (double)Width / frame.PixelWidth;
                    picture = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
                }
                /* الشفافية تصير بيضاء: ترميز JPEG لا يحمل قناة الشفافية */
                if (picture.Format != PixelFormats.Bgr24 && picture.Format != PixelFormats.Bgr32)
                {
                    var visual = new DrawingVisual();
                    using (DrawingContext drawing = visual.RenderOpen())
                    {
                        // White is painted first, so transparent pixels blend with white rather
                        // than black once the alpha channel is dropped.
                        drawing.DrawRectangle(Brushes.White, null, new Rect(0, 0, picture.PixelWidth, picture.PixelHeight));
                        drawing.DrawImage(picture, new Rect(0, 0, picture.PixelWidth, picture.PixelHeight));
                    }
                    // Rendering at 96 DPI makes drawing units equal pixels, so the image exactly
                    // fills the target bitmap.
                    var flattened = new RenderTargetBitmap(picture.PixelWidth, picture.PixelHeight, 96, 96, PixelFormats.Pbgra32);
                    flattened.Render(visual);
                    picture = new FormatConvertedBitmap(flattened, PixelFormats.Bgr24, null, 0);
                }
                // Freezing makes the bitmap read-only before it is handed to the encoder.
                picture.Freeze();

                var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
                encoder.Frames.Add(BitmapFrame.Create(picture));
                using var output = new MemoryStream();
                encoder.Save(output);
                return output.ToArray();
            }
            /* الصورة التالفة أو غير المفهومة خطأ إدخال، لا عطل: رسالة مفهومة بدل الإسقاط */
            catch (Exception ex) when (ex is COMException or FileFormatException or OverflowException)
            {
                // The original exception stays as the inner exception, and its message passes
                // through unchanged.
                throw new NotSupportedException(ex.Message, ex);
            }
        }
    }
}
