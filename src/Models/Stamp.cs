using System.Windows.Media.Imaging;

namespace Scany.Models;

/// <summary>One image of the stamp library: a signature or seal kept as a PNG in the stamps folder.</summary>
public sealed class Stamp
{
    public Stamp(string path, BitmapSource image)
    {
        Path = path;
        Image = image;
    }

    public string Path { get; }
    public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
    public BitmapSource Image { get; }

    /// <summary>Pixel height over pixel width: a stamp drawn w wide is w × Aspect tall.</summary>
    public double Aspect => (double)Image.PixelHeight / Image.PixelWidth;
}
