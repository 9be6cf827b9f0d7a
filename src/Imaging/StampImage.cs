using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Scany.Models;

namespace Scany.Imaging;

/// <summary>Turning a page plus its stamps into one image.</summary>
public static class StampImage
{
    /// <summary>
    /// Make a stamp image's white background transparent: every pixel gets alpha from its
    /// darkest channel, so 225 and above goes fully transparent, 150 and below stays opaque
    /// with its original colors, and a linear ramp lies between. Existing transparency is kept.
    /// </summary>
    public static BitmapSource RemoveWhiteBackground(BitmapSource bgra)
    {
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        // The stride assumes 4 bytes per pixel, so the input must already be Bgra32.
        int stride = w * 4;
        byte[] px = new byte[stride * h];
        bgra.CopyPixels(px, stride, 0);
        for (int i = 0; i < px.Length; i += 4)
        {
            int v = Math.Min(px[i], Math.Min(px[i + 1], px[i + 2]));
            // The ramp is linear: a darkest channel of 150 gives alpha 255, 187 gives 127, and 225
            // gives 0.
            int a = v >= 225 ? 0 : v <= 150 ? 255 : 255 * (225 - v) / 75;
            // Taking the minimum means an already translucent pixel never becomes more opaque.
            px[i + 3] = (byte)Math.Min(a, px[i + 3]);
        }
        var result = BitmapSource.Create(w, h, bgra.DpiX, bgra.DpiY, PixelFormats.Bgra32,
            null, px, stride);
        result.Freeze();
        return result;
    }


    /// <summary>
    /// The page as one image: the scan with its stamps drawn on top at their current
    /// angles. Rotation pivots on the stamp center.
    /// </summary>
    public static BitmapSource Composite(ScanPage page)
    {
        // Without stamps the scan itself is returned, not a flattened copy.
        if (page.Stamps.Count == 0) return page.Image;
        return Composite(page.Image, page.Stamps, page.Image.PixelWidth, page.Image.PixelHeight);
    }

    /// <summary>
    /// Same, onto a canvas of the given pixel size, keeping the source image's resolution.
    /// </summary>
    public static BitmapSource Composite(BitmapSource image, IEnumerable<StampPlacement> stamps,
        int width, int height)
    {
        // Keep the page at its physical size. Stamp positions are fractions, so
        // drawing works in DIPs: 96 of them per inch, whatever the output resolution.
        double dpiX = image.DpiX > 1 ? image.DpiX : 96;
        double dpiY = image.DpiY > 1 ? image.DpiY : 96;
        double pageW = width * 96 / dpiX;
        double pageH = height * 96 / dpiY;

        var visual = new DrawingVisual();
        using (DrawingContext ctx = visual.RenderOpen())
        {
            ctx.DrawRectangle(Brushes.White, null, new Rect(0, 0, pageW, pageH));
            ctx.DrawImage(image, new Rect(0, 0, pageW, pageH));
            foreach (StampPlacement sp in stamps)
            {
                double w = sp.Width * pageW;
                // Height follows the stamp aspect; DIPs are the same physical unit on both axes,
                // so a stamp stays square whatever the page's horizontal and vertical resolutions.
                double h = w * sp.Stamp.Aspect;
                // X and Y are the stamp center as fractions of the page, so 0.5, 0.5 is the page
                // center.
                double cx = sp.X * pageW, cy = sp.Y * pageH;
                // RotateTransform pivots on (0,0) by default — set the center explicitly
                // or the stamp rotates about the page corner and slides off.
                ctx.PushTransform(new RotateTransform(sp.Angle, cx, cy));
                ctx.DrawImage(sp.Stamp.Image, new Rect(cx - w / 2, cy - h / 2, w, h));
                // Each Pop undoes one rotation, so every stamp rotates independently of the
                // others.
                ctx.Pop();
            }
        }

        // The render target takes the source DPI, so the DIP page maps back to exactly width ×
        // height pixels.
        var target = new RenderTargetBitmap(width, height, dpiX, dpiY, PixelFormats.Pbgra32);
        target.Render(visual);
        var bgr = new FormatConvertedBitmap(target, PixelFormats.Bgr24, null, 0);
        // Rows padded to a 4-byte boundary.
        int stride = (width * 3 + 3) / 4 * 4;
        byte[] pixels = new byte[stride * height];
        bgr.CopyPixels(pixels, stride, 0);
        var bmp = BitmapSource.Create(width, height, dpiX, dpiY, PixelFormats.Bgr24,
            null, pixels, stride);
        bmp.Freeze();
        return bmp;
    }
}
