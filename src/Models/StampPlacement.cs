using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Scany.Models;

/// <summary>
/// One stamp put on one page. X and Y are its centre and Width its width, all as fractions of
/// the page, so it holds at any display size; Angle turns it clockwise about its centre.
/// </summary>
public sealed class StampPlacement : INotifyPropertyChanged
{
    private double _x;
    private double _y;
    private double _width;
    private double _angle;

    public StampPlacement(Stamp stamp, double x, double y, double width, double angle = 0)
    {
        Stamp = stamp;
        _x = x;
        _y = y;
        _width = width;
        _angle = angle;
    }

    public Stamp Stamp { get; }
    public double X { get => _x; set => Set(ref _x, value); }
    public double Y { get => _y; set => Set(ref _y, value); }
    public double Width { get => _width; set => Set(ref _width, value); }
    public double Angle { get => _angle; set => Set(ref _angle, value); }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set(ref double field, double value, [CallerMemberName] string? name = null)
    {
        if (field == value) return;
        field = value;
        PropertyChanged?.Invoke(this, new(name));
    }
}
