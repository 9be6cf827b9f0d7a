using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Scany.Models;

namespace Scany.Imaging;

/// <summary>
/// Stamp images. One PNG per stamp in %AppData%\Scany\stamps.
/// </summary>
public sealed class StampLibrary
{
    public ObservableCollection<Stamp> Items { get; } = new();

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Scany", "stamps");

    public void Load()
    {
        Items.Clear();
        if (!Directory.Exists(Folder)) return;
        // A case-insensitive ordinal sort keeps the stamp list order stable across loads.
        foreach (string path in Directory.EnumerateFiles(Folder, "*.png").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            try { Items.Add(new Stamp(path, LoadImage(path))); }
            catch { /* a stray non-image .png in the folder isn't worth a crash */ }
        }
    }

    /// <summary>
    /// Import another stamp (seal or signature) into the stamp folder.
    /// </summary>
    /// <param name="makeTransparent">
    /// Turn a white background transparent; skipped when the image already has
    /// transparency of its own.
    /// </param>
    public Stamp Add(string sourcePath, bool makeTransparent)
    {
        BitmapSource image = LoadImage(sourcePath);
        // The transparency check runs on the loaded Bgra32 image; an image with its own alpha is
        // left untouched even when makeTransparent is set.
        if (makeTransparent && !HasTransparency(image)) image = StampImage.RemoveWhiteBackground(image);
        // RemoveWhiteBackground returns a new bitmap, so it is normalized and frozen again before
        // saving.
        image = ToBgra32(image);

        Directory.CreateDirectory(Folder);
        string name = SafeName(Path.GetFileNameWithoutExtension(sourcePath));
        string dest = Path.Combine(Folder, name + ".png");
        // Existing files are never overwritten: a second "Seal" becomes "Seal (2).png", then "Seal
        // (3).png".
        for (int n = 2; File.Exists(dest); n++)
            dest = Path.Combine(Folder, $"{name} ({n}).png");

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using (var stream = File.Create(dest))
            encoder.Save(stream);

        // The stamp holds the processed image, so it matches the saved file without reloading.
        var stamp = new Stamp(dest, image);
        Items.Add(stamp);
        return stamp;
    }

    public void Remove(Stamp stamp)
    {
        // The file goes first: one that cannot be deleted (locked, no access) throws and keeps
        // the stamp listed, as it would come back on the next load.
        try { File.Delete(stamp.Path); }
        catch (DirectoryNotFoundException) { /* already gone — the list entry is what matters */ }
        Items.Remove(stamp);
    }

    private static BitmapSource LoadImage(string file)
    {
        using var stream = File.OpenRead(file);
        // PreservePixelFormat keeps the source alpha, so the Bgra32 conversion carries the real
        // transparency through.
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        return ToBgra32(decoder.Frames[0]);
    }

    /// <summary>
    /// Freeze and normalize: every source format the decoder produces (palette PNGs,
    /// BGR24 JPEGs) gets one pixel layout, and a frozen image can be drawn from any
    /// thread.
    /// </summary>
    private static BitmapSource ToBgra32(BitmapSource source)
    {
        BitmapSource converted = source.Format == PixelFormats.Bgra32
            ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        // A bitmap that is already frozen cannot be frozen again, so the call is skipped for it.
        if (!converted.IsFrozen) converted.Freeze();
        return converted;
    }

    private static bool HasTransparency(BitmapSource bgra)
    {
        int w = bgra.PixelWidth, h = bgra.PixelHeight, stride = w * 4;
        var row = new byte[stride];
        for (int y = 0; y < h; y++)
        {
            // Copying one row at a time keeps the buffer small for large images and stops at the
            // first translucent pixel.
            bgra.CopyPixels(new Int32Rect(0, y, w, 1), row, stride, 0);
            for (int x = 3; x < stride; x += 4)
                if (row[x] < 250) return true;
        }
        return false;
    }

    private static string SafeName(string name)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        name = name.Trim();
        // A name made only of blanks trims to empty and falls back to "Stamp".
        return name.Length == 0 ? "Stamp" : name;
    }
}
