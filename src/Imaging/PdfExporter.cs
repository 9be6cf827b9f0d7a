using System.IO;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Scany.Imaging;

/// <summary>Writing the pages out: one PDF, or one JPEG / PNG file per page.</summary>
public static class PdfExporter
{
    /// <summary>
    /// One PDF page per image, in order, each at the image's physical size and filled by it. The
    /// images go in as JPEGs at the given quality. A file already at path is replaced.
    /// </summary>
    public static void SavePdf(string path, IReadOnlyList<BitmapSource> images, int quality)
    {
        using var document = new PdfDocument();
        foreach (var image in images)
        {
            using var jpeg = new MemoryStream();
            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(image));
            encoder.Save(jpeg);
            jpeg.Position = 0;

            // Points are 72 per inch; a missing DPI counts as 96, as in StampImage.
            double width = image.PixelWidth * 72 / (image.DpiX > 1 ? image.DpiX : 96);
            double height = image.PixelHeight * 72 / (image.DpiY > 1 ? image.DpiY : 96);
            var page = document.AddPage();
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(height);
            using var xImage = XImage.FromStream(jpeg);
            using var gfx = XGraphics.FromPdfPage(page);
            gfx.DrawImage(xImage, 0, 0, width, height);
        }
        document.Save(path);
    }

    /// <summary>
    /// JPEG or PNG by the path's extension. One image is written to path itself; several go
    /// beside it as name-01, name-02… Returns the paths written, in order.
    /// </summary>
    public static IReadOnlyList<string> SaveImages(string path, IReadOnlyList<BitmapSource> images)
    {
        bool png = Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase);
        var paths = new List<string>(images.Count);
        if (images.Count == 1)
        {
            paths.Add(path);
        }
        else
        {
            // Two digits at least, more from 100 pages on, so the names sort in page order.
            string digits = new('0', Math.Max(2, images.Count.ToString().Length));
            string stem = Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path));
            for (int i = 1; i <= images.Count; i++)
                paths.Add($"{stem}-{i.ToString(digits)}{Path.GetExtension(path)}");
        }

        for (int i = 0; i < images.Count; i++)
        {
            BitmapEncoder encoder = png ? new PngBitmapEncoder() : new JpegBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(images[i]));
            using var stream = File.Create(paths[i]);
            encoder.Save(stream);
        }
        return paths;
    }
}
