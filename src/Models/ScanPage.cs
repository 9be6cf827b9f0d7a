using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Scany.Models;

/// <summary>One page in the list: its image and the stamps placed on it.</summary>
public sealed class ScanPage : INotifyPropertyChanged
{
    private BitmapSource _image;
    private bool _isSelected;
    private int _selectionOrder;
    private int _number;

    public ScanPage(BitmapSource image)
    {
        _image = image;
        Stamps.CollectionChanged += OnStampsChanged;
    }

    public BitmapSource Image { get => _image; private set { _image = value; OnPropertyChanged(); } }
    public ObservableCollection<StampPlacement> Stamps { get; } = [];
    public bool HasStamps => Stamps.Count > 0;
    public bool IsSelected { get => _isSelected; set { if (_isSelected == value) return; _isSelected = value; OnPropertyChanged(); } }

    /// <summary>The place in the order the pages were picked; 0 means not selected.</summary>
    public int SelectionOrder { get => _selectionOrder; set { if (_selectionOrder == value) return; _selectionOrder = value; OnPropertyChanged(); } }

    /// <summary>The 1-based place in the page list.</summary>
    public int Number { get => _number; set { if (_number == value) return; _number = value; OnPropertyChanged(); } }

    /// <summary>A placement was added, removed or moved, sized or turned.</summary>
    public event EventHandler? StampsChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Turns the page by +90 (clockwise) or −90 degrees, and its stamps with it, so each stays on
    /// the same spot of the content.
    /// </summary>
    public void Rotate(int degrees)
    {
        var old = _image;
        // CachedBitmap holds the turned pixels, so turning again does not stack transforms.
        var turned = new CachedBitmap(new TransformedBitmap(old, new RotateTransform(degrees)),
            BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        turned.Freeze();
        // A stamp keeps its physical width, so its fraction follows the change of page width.
        double widthScale = WidthInDips(old) / WidthInDips(turned);
        foreach (var sp in Stamps)
        {
            (sp.X, sp.Y) = degrees > 0 ? (1 - sp.Y, sp.X) : (sp.Y, 1 - sp.X);
            sp.Width *= widthScale;
            sp.Angle = ((sp.Angle + degrees) % 360 + 360) % 360;
        }
        Image = turned;
    }

    // The same physical width StampImage.Composite draws on: 96 DIPs per inch, 96 dpi when unset.
    private static double WidthInDips(BitmapSource image) =>
        image.PixelWidth * 96 / (image.DpiX > 1 ? image.DpiX : 96);

    private void OnStampsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
            foreach (StampPlacement sp in e.OldItems) sp.PropertyChanged -= OnPlacementChanged;
        if (e.NewItems is not null)
            foreach (StampPlacement sp in e.NewItems) sp.PropertyChanged += OnPlacementChanged;
        OnPropertyChanged(nameof(HasStamps));
        StampsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnPlacementChanged(object? sender, PropertyChangedEventArgs e) => StampsChanged?.Invoke(this, EventArgs.Empty);

    private void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
