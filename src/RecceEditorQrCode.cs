/*
 * Renders a string as a QR code in a WPF bitmap. ZXing encodes the payload into a raw pixel buffer
 * of the requested square size, and that buffer is wrapped as a 96-DPI Bgra32 BitmapSource.
 */
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.Common;

namespace RecceNotesPcViewerEditor
{
    public static class RecceEditorQrCode
    {
        public static BitmapSource CreateQrBitmap(string payload, int size = 260)
        {
            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new EncodingOptions
                {
                    Height = size,
                    Width = size,
                    Margin = 2,
                    PureBarcode = true
                }
            };

            var pixels = writer.Write(payload);

            // The stride is Width * 4 because Bgra32 uses four bytes per pixel, so a width of 260
            // gives 1040 bytes per row.
            return BitmapSource.Create(
                pixels.Width,
                pixels.Height,
                96,
                96,
                System.Windows.Media.PixelFormats.Bgra32,
                null,
                pixels.Pixels,
                pixels.Width * 4);
        }
    }
}
