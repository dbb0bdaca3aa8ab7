/*
 * Renders text as a QR code and returns it as a frozen WPF BitmapImage. GenerateQrCode builds the
 * code with QRCoder at error-correction level Q and draws it in black on a light color taken from
 * the application's Primary brush. ConvertBitmapToBitmapImage then passes the System.Drawing
 * bitmap through an in-memory PNG to produce the WPF image.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;
using DrawingColor = System.Drawing.Color;
using DrawingImageFormat = System.Drawing.Imaging.ImageFormat;

namespace Plugin.App.Helpers
{
    public static class QrCodeHelper
    {
        public static BitmapImage GenerateQrCode(string text)
        {
            using var qrGenerator = new QRCodeGenerator();
            using var qrCodeData = qrGenerator.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);
            using var qrCode = new QRCode(qrCodeData);
            // Each module is drawn as 20 pixels, and the final true adds the quiet-zone border
            // around the code.
            using var bitmap = qrCode.GetGraphic(20, DrawingColor.Black, GetLightColorOrDefault(), true);
            return ConvertBitmapToBitmapImage(bitmap);
        }

        private static BitmapImage ConvertBitmapToBitmapImage(System.Drawing.Bitmap bitmap)
        {
            using var memory = new MemoryStream();
            bitmap.Save(memory, DrawingImageFormat.Png);
            // Rewinds the stream so the decoder reads the PNG from its start, not from the end
            // position left by Save.
            memory.Position = 0;
            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.StreamSource = memory;
            // OnLoad makes EndInit read the whole stream at once, which is needed because the
            // MemoryStream is disposed when this method returns; Freeze then lets the image be
            // used on other threads.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.EndInit();
            bitmapImage.Freeze();
            return bitmapImage;
        }
        
        private static DrawingColor GetLightColorOrDefault()
        {
            // A missing application or resource, a non-brush entry, or any exception while reading
            // it falls back to white.
            try
            {
                // ReSharper disable once AssignNullToNotNullAttribute
                if (Application.Current?.Resources["Primary"] is SolidColorBrush brush)
                {
                    var color = brush.Color;
                    return DrawingColor.FromArgb(color.A, color.R, color.G, color.B);
                }
            }
            catch
            {
                // ignored
            }
            return DrawingColor.White;
        }
    }
}
