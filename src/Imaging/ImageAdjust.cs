using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Scany.Imaging;

/// <summary>Brightness, contrast and saturation of a scanned page.</summary>
public static class ImageAdjust
{
    /// <summary>
    /// Each value runs from −100 to 100, and 0 leaves that part alone. Grey formats are worked in
    /// Gray8, everything else in Bgr24. The result is frozen, since it is made on the scanner's
    /// thread and shown on the UI thread.
    /// </summary>
    public static BitmapSource Apply(BitmapSource image, int brightness, int contrast, int saturation)
    {
        if (brightness == 0 && contrast == 0 && saturation == 0) return image;

        bool gray = IsGray(image.Format);
        var format = gray ? PixelFormats.Gray8 : PixelFormats.Bgr24;
        BitmapSource source = image.Format == format ? image : new FormatConvertedBitmap(image, format, null, 0);
        int w = source.PixelWidth, h = source.PixelHeight;
        int bytesPerPixel = gray ? 1 : 3;
        int stride = (w * bytesPerPixel + 3) / 4 * 4;
        byte[] px = new byte[stride * h];
        source.CopyPixels(px, stride, 0);

        // One lookup table for contrast then brightness, since both act on each channel alone.
        var table = new byte[256];
        for (int v = 0; v < 256; v++)
            table[v] = Clamp((v - 128) * (100 + contrast) / 100.0 + 128 + brightness * 255 / 100.0);

        double factor = (100 + saturation) / 100.0;
        for (int y = 0; y < h; y++)
        {
            int row = y * stride;
            if (gray)
            {
                for (int i = row; i < row + w; i++) px[i] = table[px[i]];
                continue;
            }
            for (int i = row; i < row + w * 3; i += 3)
            {
                // With saturation 0 the factor is 1, and each channel comes back as it went in.
                int b = table[px[i]], g = table[px[i + 1]], r = table[px[i + 2]];
                double grey = 0.299 * r + 0.587 * g + 0.114 * b;
                px[i] = Clamp(grey + (b - grey) * factor);
                px[i + 1] = Clamp(grey + (g - grey) * factor);
                px[i + 2] = Clamp(grey + (r - grey) * factor);
            }
        }

        var result = BitmapSource.Create(w, h, image.DpiX, image.DpiY, format, null, px, stride);
        result.Freeze();
        return result;
    }

    private static bool IsGray(PixelFormat f) =>
        f == PixelFormats.BlackWhite || f == PixelFormats.Gray2 || f == PixelFormats.Gray4 || f == PixelFormats.Gray8
        || f == PixelFormats.Gray16 || f == PixelFormats.Gray32Float;

    private static byte Clamp(double v) => (byte)Math.Clamp((int)Math.Round(v), 0, 255);
}
