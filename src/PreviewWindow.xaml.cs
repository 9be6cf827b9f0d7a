/*
 * Shows one page of the list at a time, fitted into PageHost, and lets the user place library
 * stamps on it and move, size, turn or delete them. Fit sizes PageCanvas to the page's physical
 * proportions. Redraw then clears the canvas and rebuilds it from the page's placements, so every
 * edit is a change to a StampPlacement followed by Redraw. Geometry turns placement fractions into
 * canvas coordinates, and the mouse handlers turn pointer movement back into position, width or
 * angle. The handlers share _armed (a stamp waiting for its click), _selected (the placement with
 * frame and handles) and _drag with its start values, which button-down sets and button-up clears.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Scany.Imaging;
using Scany.Models;

namespace Scany;

/// <summary>
/// One page shown large, where signatures and stamps are placed, moved, sized and turned.
/// Stamps are drawn by the same geometry as StampImage.Composite, so what is seen is what Save writes.
/// </summary>
public partial class PreviewWindow : Window
{
    /// <summary>
    /// A newly placed stamp is a quarter of the page width wide.
    /// </summary>
    private const double DefaultStampWidth = 0.25;
    /// <summary>
    /// The smallest width a resize allows, as a fraction of the page width.
    /// </summary>
    private const double MinStampWidth = 0.02;
    /// <summary>
    /// The side of a handle in screen DIPs, the same at any zoom.
    /// </summary>
    private const double HandleSize = 12;
    /// <summary>
    /// The distance in DIPs from the stamp's top edge to the rotate knob.
    /// </summary>
    private const double RotateHandleGap = 24;
    /// <summary>
    /// Tags on the handle shapes, so a mouse-down can tell them from stamp images, whose Tag is
    /// their placement.
    /// </summary>
    private const string ResizeHandle = "resize";
    private const string RotateHandle = "rotate";

    private enum DragMode { None, Move, Resize, Rotate }

    private readonly IList<ScanPage> _pages;
    private readonly StampLibrary _stamps;
    private readonly bool _autoTransparent;
    /// <summary>
    /// Index into _pages; Go keeps it in range.
    /// </summary>
    private int _index;
    // Picked below the page, waiting for the click on the page that places it.
    private Stamp? _armed;
    private StampPlacement? _selected;
    private DragMode _drag;
    /// <summary>
    /// Pointer position and stamp centre when the drag began. A move is measured from these rather
    /// than from the previous event.
    /// </summary>
    private Point _dragStart;
    private double _startX;
    private double _startY;

    public PreviewWindow(IList<ScanPage> pages, int index, StampLibrary stamps, bool autoTransparent)
    {
        InitializeComponent();
        _pages = pages;
        _index = index;
        _stamps = stamps;
        _autoTransparent = autoTransparent;
        StampList.ItemsSource = stamps.Items;
        // The first call runs before layout, so Fit returns early; SizeChanged fits the page once
        // space exists.
        ShowPage();
    }

    private ScanPage Page => _pages[_index];

    private void ShowPage()
    {
        // For example, index 0 of 5 pages shows "Page 1 of 5".
        Title = PageText.Text = $"Page {_index + 1} of {_pages.Count}";
        PreviousButton.IsEnabled = _index > 0;
        NextButton.IsEnabled = _index < _pages.Count - 1;
        // The selection belongs to the previous page's placements, so it is dropped.
        _selected = null;
        Fit();
    }

    private void Go(int step)
    {
        int next = _index + step;
        if (next < 0 || next >= _pages.Count) return;
        _index = next;
        ShowPage();
    }

    /// <summary>The page fitted into the space, at the proportions of the DIP page Composite draws on.</summary>
    private void Fit()
    {
        var image = Page.Image;
        // For example, 2480 pixels at 300 dpi is 2480 × 96 / 300 = 793.6 DIPs wide.
        double pageW = image.PixelWidth * 96 / Dpi(image.DpiX);
        double pageH = image.PixelHeight * 96 / Dpi(image.DpiY);
        // The smaller ratio fits both sides: a 600 × 800 host and a 793.6 × 1122.5 page give
        // min(0.756, 0.713) = 0.713.
        double scale = Math.Min(PageHost.ActualWidth / pageW, PageHost.ActualHeight / pageH);
        // Before the first layout there is no space yet; SizeChanged fits the page then.
        if (!(scale > 0)) return;
        PageCanvas.Width = pageW * scale;
        PageCanvas.Height = pageH * scale;
        Redraw();
    }

    private static double Dpi(double dpi) => dpi > 1 ? dpi : 96;

    private void Redraw()
    {
        double width = PageCanvas.Width, height = PageCanvas.Height;
        // Width stays NaN until Fit has set it, so nothing is drawn before the first fit.
        if (double.IsNaN(width)) return;
        PageCanvas.Children.Clear();
        // The canvas already has the page's proportions, so Fill stretches the image without
        // distorting it.
        PageCanvas.Children.Add(new Image { Source = Page.Image, Width = width, Height = height, Stretch = Stretch.Fill });
        foreach (var sp in Page.Stamps)
        {
            var (cx, cy, w, h) = Geometry(sp);
            // Tag ties the image to its placement, which the mouse-down reads to pick the stamp it
            // hit.
            var image = new Image { Source = sp.Stamp.Image, Width = w, Height = h, Stretch = Stretch.Fill, Tag = sp, Cursor = Cursors.SizeAll };
            Place(image, cx, cy, sp.Angle);
            PageCanvas.Children.Add(image);
        }
        // Drawn last, so the frame and handles sit above every stamp.
        if (_selected is not null) DrawFrame(_selected);

        ApplyAllButton.IsEnabled = _selected is not null;
        PageCanvas.Cursor = _armed is null ? null : Cursors.Cross;
        HintText.Text = _armed is not null ? "Click on the page where the stamp goes."
            : _selected is not null ? "Drag to move, corner to resize, top handle to rotate. Delete removes it."
            : "Click a stamp below, then click where it goes.";
    }

    /// <summary>Centre and size on screen, as Composite computes them on the page.</summary>
    private (double Cx, double Cy, double W, double H) Geometry(StampPlacement sp)
    {
        // Height comes from the width and the stamp's aspect, not from the page height: width 0.25
        // on a 600-wide canvas is 150, and aspect 0.4 makes it 60 tall.
        double w = sp.Width * PageCanvas.Width;
        return (sp.X * PageCanvas.Width, sp.Y * PageCanvas.Height, w, w * sp.Stamp.Aspect);
    }

    private static void Place(FrameworkElement element, double cx, double cy, double angle)
    {
        // Canvas places by the top-left corner, so half the size is taken from the centre.
        Canvas.SetLeft(element, cx - element.Width / 2);
        Canvas.SetTop(element, cy - element.Height / 2);
        // Turned about its own centre, as Composite turns it about the stamp centre.
        element.RenderTransform = new RotateTransform(angle, element.Width / 2, element.Height / 2);
    }

    // A vector turned clockwise on screen (y points down), as RotateTransform turns it.
    private static Vector Turn(double x, double y, double angle)
    {
        double rad = angle * Math.PI / 180, cos = Math.Cos(rad), sin = Math.Sin(rad);
        // At 90 degrees, straight up (0, −1) becomes (1, 0), pointing right, a clockwise
        // quarter-turn on screen.
        return new Vector(x * cos - y * sin, x * sin + y * cos);
    }

    private void DrawFrame(StampPlacement sp)
    {
        var accent = (Brush)FindResource("AccentText");
        var (cx, cy, w, h) = Geometry(sp);
        var centre = new Point(cx, cy);
        // Not hit-testable, so a click inside the frame reaches the stamp beneath and starts a
        // move.
        var frame = new Rectangle { Width = w, Height = h, Stroke = accent, StrokeThickness = 1.5, StrokeDashArray = [4, 2], IsHitTestVisible = false };
        Place(frame, cx, cy, sp.Angle);
        PageCanvas.Children.Add(frame);

        // The knob lies RotateHandleGap beyond the top-middle point, along the same turned up
        // direction.
        Point top = centre + Turn(0, -h / 2, sp.Angle);
        Point knob = centre + Turn(0, -h / 2 - RotateHandleGap, sp.Angle);
        PageCanvas.Children.Add(new Line { X1 = top.X, Y1 = top.Y, X2 = knob.X, Y2 = knob.Y, Stroke = accent, IsHitTestVisible = false });
        AddHandle(new Ellipse(), knob, RotateHandle, Cursors.Hand, accent);
        // The resize handle sits on the bottom-right corner and turns with the stamp.
        AddHandle(new Rectangle(), centre + Turn(w / 2, h / 2, sp.Angle), ResizeHandle, Cursors.SizeNWSE, accent);
    }

    private void AddHandle(Shape handle, Point at, string tag, Cursor cursor, Brush accent)
    {
        handle.Width = handle.Height = HandleSize;
        handle.Fill = Brushes.White;
        handle.Stroke = accent;
        handle.StrokeThickness = 2;
        handle.Tag = tag;
        handle.Cursor = cursor;
        // Centred on the given point.
        Canvas.SetLeft(handle, at.X - HandleSize / 2);
        Canvas.SetTop(handle, at.Y - HandleSize / 2);
        PageCanvas.Children.Add(handle);
    }

    private void PageCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var p = e.GetPosition(PageCanvas);
        e.Handled = true;
        if (_armed is not null)
        {
            // A new placement, centred on the click.
            _selected = new StampPlacement(_armed, p.X / PageCanvas.Width, p.Y / PageCanvas.Height, DefaultStampWidth);
            Page.Stamps.Add(_selected);
            // Armed for one placement only; another needs the stamp picked again.
            _armed = null;
            Redraw();
            return;
        }

        object? tag = (e.OriginalSource as FrameworkElement)?.Tag;
        // The handle tags match the string constants and a stamp image's tag is its placement; the
        // page image and anything else without one of these tags gives None.
        _drag = tag switch
        {
            ResizeHandle => DragMode.Resize,
            RotateHandle => DragMode.Rotate,
            StampPlacement => DragMode.Move,
            _ => DragMode.None
        };
        // Handles belong to the selected stamp; a click on the bare page clears the selection.
        if (tag is StampPlacement sp) _selected = sp;
        else if (_drag == DragMode.None) _selected = null;
        if (_selected is not null && _drag != DragMode.None)
        {
            _dragStart = p;
            _startX = _selected.X;
            _startY = _selected.Y;
            // Capture keeps the moves and the release coming to the canvas when the pointer leaves
            // it.
            PageCanvas.CaptureMouse();
        }
        Redraw();
    }

    private void PageCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_drag == DragMode.None || _selected is null) return;
        var p = e.GetPosition(PageCanvas);
        // The centre is worked out again from the current placement; it does not move during a
        // resize or rotate.
        var (cx, cy, _, _) = Geometry(_selected);
        switch (_drag)
        {
            case DragMode.Move:
                // The centre stays on the page, so a stamp cannot be lost off its edge.
                _selected.X = Math.Clamp(_startX + (p.X - _dragStart.X) / PageCanvas.Width, 0, 1);
                _selected.Y = Math.Clamp(_startY + (p.Y - _dragStart.Y) / PageCanvas.Height, 0, 1);
                break;
            case DragMode.Resize:
                // The corner follows the pointer: half the diagonal is its distance from the
                // centre, and the aspect holds.
                double k = _selected.Stamp.Aspect;
                // The diagonal of a w by w·k box is w·√(1 + k²), and the pointer's distance d from
                // the centre is half of it: k = 0.75 and d = 100 give w = 200 / 1.25 = 160.
                double w = 2 * (p - new Point(cx, cy)).Length / Math.Sqrt(1 + k * k);
                _selected.Width = Math.Max(MinStampWidth, w / PageCanvas.Width);
                break;
            case DragMode.Rotate:
                // Degrees clockwise from straight up, the direction of the top handle at angle 0.
                double angle = Math.Atan2(p.X - cx, cy - p.Y) * 180 / Math.PI;
                // Atan2 gives −180 to 180; this maps it into 0 to 360, so −90 becomes 270.
                _selected.Angle = (angle + 360) % 360;
                break;
        }
        Redraw();
    }

    private void PageCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _drag = DragMode.None;
        PageCanvas.ReleaseMouseCapture();
    }

    private void PageHost_SizeChanged(object sender, SizeChangedEventArgs e) => Fit();

    private void Previous_Click(object sender, RoutedEventArgs e) => Go(-1);

    private void Next_Click(object sender, RoutedEventArgs e) => Go(1);

    private void Stamp_Click(object sender, RoutedEventArgs e)
    {
        // The sender is a stamp item in StampList, whose DataContext is its Stamp; any other
        // sender is ignored.
        if (sender is not FrameworkElement { DataContext: Stamp stamp }) return;
        _armed = stamp;
        Redraw();
    }

    private void ApplyAll_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is not { } sp) return;
        // Each other page gets its own copy at the same fractions, so at the same relative spot;
        // running it again adds another copy.
        foreach (var page in _pages.Where(p => p != Page))
            page.Stamps.Add(new StampPlacement(sp.Stamp, sp.X, sp.Y, sp.Width, sp.Angle));
    }

    private void AddStamp_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Add a signature or stamp",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true) return;

        var failed = new List<string>();
        foreach (var file in dialog.FileNames)
        {
            // Each file is tried alone: those that fail are named together afterwards, and the
            // rest are still added.
            try { _stamps.Add(file, _autoTransparent); }
            catch { failed.Add(System.IO.Path.GetFileName(file)); }
        }
        if (failed.Count > 0)
            MessageBox.Show(this, "Could not open: " + string.Join(", ", failed), "Add stamp", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        switch (e.Key)
        {
            case Key.Escape: Close(); break;
            case Key.Left: Go(-1); break;
            case Key.Right: Go(1); break;
            // Delete acts only with a stamp selected; otherwise it falls to default and stays
            // unhandled.
            case Key.Delete when _selected is not null:
                Page.Stamps.Remove(_selected);
                _selected = null;
                Redraw();
                break;
            // Other keys return without Handled, so they still reach the window's controls.
            default: return;
        }
        e.Handled = true;
    }
}
