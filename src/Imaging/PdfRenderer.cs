using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace Scany.Imaging;

/// <summary>
/// PDF rendering through the Windows built-in engine. One document instance per operation —
/// the document is read from a file stream, so the two are always built together.
/// Page images for export are normalized to A4.
/// </summary>
public static class PdfRenderer
{
    // A4 in inches (210 × 297 mm).
    private const double A4WidthInch = 8.267716535433072;
    /// <summary>
    /// A4 height is 297 mm over 25.4, so at 300 dpi a portrait page is 2480 × 3508 pixels.
    /// </summary>
    private const double A4HeightInch = 11.692913385826772;

    /// <summary>
    /// True once something here has opened a PDF through Windows.Data.Pdf.
    /// </summary>
    public static bool Used { get; private set; }

    public static async Task<int> GetPageCountAsync(string pdfPath)
    {
        using var doc = await OpenAsync(pdfPath);
        return (int)doc.Document.PageCount;
    }

    /// <summary>
    /// Render every page into outDir as sequential PNG files ("01.png", "02.png", …) at
    /// A4 dimensions. Returns the count.
    /// </summary>
    public static async Task<int> ConvertToPngAsync(string pdfPath, string outDir, int dpi,
        bool autoOrient, IProgress<(int Page, int Total)>? progress = null, CancellationToken cancel = default)
    {
        using OpenedPdf doc = await OpenAsync(pdfPath);
        int count = (int)doc.Document.PageCount;
        Directory.CreateDirectory(outDir);
        // The file-name width follows the page count with a minimum of two digits, so 9 pages give
        // "01".."09" and 120 pages give "001".."120", and the names sort in page order.
        string digits = new string('0', Math.Max(2, count.ToString().Length));
        for (uint i = 0; i < count; i++)
        {
            // Cancellation is checked only between pages, so a page already rendering finishes
            // first and files already written stay in outDir.
            cancel.ThrowIfCancellationRequested();
            using var page = doc.Document.GetPage(i);
            BitmapSource bmp = await RenderA4Async(page, dpi, autoOrient);
            // Page files are 1-based although the engine indexes pages from 0.
            string name = Path.Combine(outDir, (i + 1).ToString(digits) + ".png");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using (var stream = File.Create(name))
                encoder.Save(stream);
            // Progress is reported after the file is saved, so a reported page is already on disk.
            progress?.Report(((int)i + 1, count));
        }
        return count;
    }

    /// <summary>
    /// Render pages one at a time at the given DPI, reporting each finished image — the
    /// preview pane fills in page by page instead of waiting for the whole document.
    /// </summary>
    public static async Task RenderPagesAsync(string pdfPath, int dpi,
        IProgress<BitmapSource> onPage, CancellationToken cancel = default)
    {
        using OpenedPdf doc = await OpenAsync(pdfPath);
        int count = (int)doc.Document.PageCount;
        for (uint i = 0; i < count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            using var page = doc.Document.GetPage(i);
            // Page.Size is in DIPs, 96 per inch, so a 612-DIP-wide page at 150 dpi renders 956
            // pixels wide; the Max keeps a degenerate page from asking for zero pixels.
            int w = Math.Max(1, (int)Math.Round(page.Size.Width / 96 * dpi));
            int h = Math.Max(1, (int)Math.Round(page.Size.Height / 96 * dpi));
            BitmapSource bmp = await RenderAsync(page, w, h);
            // The decoded bitmap does not carry the requested DPI, so it is re-stamped, letting
            // WPF display the page at its physical size.
            onPage.Report(WithDpi(bmp, dpi));
        }
    }

    /// <summary>A4 at the target resolution, scaled to fit, centered, white padding.</summary>
    private static async Task<BitmapSource> RenderA4Async(PdfPage page, int dpi, bool autoOrient)
    {
        double pw = page.Size.Width, ph = page.Size.Height;
        // Landscape source pages go to landscape A4 when autoOrient is set.
        bool landscape = autoOrient && pw > ph;
        int a4W = (int)Math.Round((landscape ? A4HeightInch : A4WidthInch) * dpi);
        int a4H = (int)Math.Round((landscape ? A4WidthInch : A4HeightInch) * dpi);
        // The smaller ratio fits the whole page inside A4 without distortion; the other axis gets
        // white margins.
        double scale = Math.Min(a4W / pw, a4H / ph);
        int rw = Math.Max(1, (int)Math.Round(pw * scale));
        int rh = Math.Max(1, (int)Math.Round(ph * scale));

        BitmapSource content = await RenderAsync(page, rw, rh);
        // Bgr24 uses 3 bytes per pixel and the buffer has no row padding, which matches the stride
        // passed to both CopyPixels and Create.
        int stride = a4W * 3;
        byte[] pixels = new byte[stride * a4H];
        // Every byte starts at 255 so the area outside the rendered content is white padding.
        Array.Fill(pixels, (byte)255);
        // Integer halving puts any odd leftover pixel on the right or bottom margin.
        int x0 = (a4W - rw) / 2, y0 = (a4H - rh) / 2;
        // The offset places the rendered page at the centered (x0, y0) inside the A4 buffer; rw
        // and rh never exceed a4W and a4H because scale is their minimum ratio.
        content.CopyPixels(new Int32Rect(0, 0, rw, rh), pixels, stride, y0 * stride + x0 * 3);

        var bmp = BitmapSource.Create(a4W, a4H, dpi, dpi, PixelFormats.Bgr24, null, pixels, stride);
        bmp.Freeze();
        return bmp;
    }

    private static async Task<BitmapSource> RenderAsync(PdfPage page, int width, int height)
    {
        using var stream = new InMemoryRandomAccessStream();
        var options = new PdfPageRenderOptions
        {
            DestinationWidth = (uint)width,
            DestinationHeight = (uint)height,
            BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255), // white, not the transparent default
        };
        // The engine writes an encoded image into the in-memory stream, which is then decoded by
        // WPF.
        await page.RenderToStreamAsync(stream, options);

        using var read = stream.AsStreamForRead();
        // OnLoad decodes every pixel now, because the stream is disposed when this method returns.
        var decoder = BitmapDecoder.Create(read, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        BitmapSource frame = decoder.Frames[0];
        // The engine honors the destination size to render, but scale defensively if not.
        if (frame.PixelWidth != width || frame.PixelHeight != height)
            frame = new TransformedBitmap(frame, new ScaleTransform(
                (double)width / frame.PixelWidth, (double)height / frame.PixelHeight));
        // Convert so callers get one pixel layout regardless of what the engine emitted.
        var bgr = new FormatConvertedBitmap(frame, PixelFormats.Bgr24, null, 0);
        bgr.Freeze();
        return bgr;
    }

    private static BitmapSource WithDpi(BitmapSource src, int dpi)
    {
        int stride = src.PixelWidth * 3;
        byte[] pixels = new byte[stride * src.PixelHeight];
        src.CopyPixels(pixels, stride, 0);
        var bmp = BitmapSource.Create(src.PixelWidth, src.PixelHeight, dpi, dpi,
            PixelFormats.Bgr24, null, pixels, stride);
        bmp.Freeze();
        return bmp;
    }

    private static async Task<OpenedPdf> OpenAsync(string pdfPath)
    {
        // Set before opening, so a file that fails to load still counts as used.
        Used = true;
        // File.OpenRead rather than StorageFile: PdfDocument.LoadFromStreamAsync accepts a
        // random-access stream.
        var stream = File.OpenRead(pdfPath);
        try
        {
            // A failed load disposes the stream here, because no OpenedPdf exists yet to own it.
            PdfDocument doc = await PdfDocument.LoadFromStreamAsync(stream.AsRandomAccessStream());
            return new OpenedPdf(stream, doc);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The document reads from the stream it was loaded from, so the two are one object:
    /// disposing this closes the stream.
    /// </summary>
    private sealed class OpenedPdf : IDisposable
    {
        private readonly FileStream _stream;
        public PdfDocument Document { get; }

        public OpenedPdf(FileStream stream, PdfDocument document)
        {
            _stream = stream;
            Document = document;
        }

        /// <summary>
        /// Only the stream is disposed; the document has no Dispose, and it must not be used after
        /// this.
        /// </summary>
        public void Dispose() => _stream.Dispose();
    }
}
