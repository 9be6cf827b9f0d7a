/*
 * Hosts the main scanning window: it binds one view model as the data context, shrinks the window
 * to fit the screen, and on load reads the command line to feed the PDF-to-image tool or add files
 * as pages while the scanner list loads. Mouse handlers on page cards tell a click (toggle
 * selection), a double-click (modal preview) and a drag (reorder, with the ScanPage as the drag
 * payload) apart through three shared fields. File drops go to the page list or the PDF tool.
 * Closing asks first and saves settings only if the user agrees.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Scany.Models;

namespace Scany;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by every handler; created by the field initializer, so it exists before the
    /// constructor sets it as DataContext.
    /// </summary>
    private readonly MainViewModel _vm = new();
    /// <summary>
    /// Where the press started, in window coordinates; compared on each mouse move against the
    /// system drag distance.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Card under a pending single press; cleared on mouse-up, double-click or drag start, so a
    /// later mouse-up cannot toggle a stale page.
    /// </summary>
    private ScanPage? _pressedPage;
    /// <summary>
    /// Set once a press turns into a drag, so the following mouse-up does not also toggle
    /// selection.
    /// </summary>
    private bool _dragged;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        // Runs after InitializeComponent so it clamps the XAML sizes, and before the window is
        // shown.
        FitToWorkArea();
        Loaded += OnLoaded;
    }

    // Fit the (very tall) design to the actual screen — a fixed height would hide
    // the bottom bar off the display, both now and on other machines.
    private void FitToWorkArea()
    {
        var wa = SystemParameters.WorkArea;
        // E.g. a designed height of 1200 on a 1040-high work area becomes 1030.
        Height = Math.Min(Height, wa.Height - 10);
        Width = Math.Min(Width, wa.Width - 10);
        // Lowered so the minimum can never exceed the clamped size, which would otherwise hold the
        // window at its larger minimum.
        MinHeight = Math.Min(MinHeight, Height);
        MinWidth = Math.Min(MinWidth, Width);
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = wa.Left + (wa.Width - Width) / 2;
        // E.g. work area 1040 high and Height 1030: (1040 - 10 - 1030) / 2 = 0, so the window sits
        // at the top of the work area.
        Top = wa.Top + Math.Max(0, (wa.Height - 10 - Height) / 2);
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Optional: open the PDF→Image tool, with paths given on the command line:
        //   Scany.exe --pdftool "C:\file.pdf" "D:\folder"
        var cli = Environment.GetCommandLineArgs().Skip(1).ToList();
        var pdfTool = cli.Count > 0 && cli[0] == "--pdftool";
        // Keeps only paths that exist; in tool mode the leading flag is skipped first. Folders
        // survive this filter.
        var paths = cli.Skip(pdfTool ? 1 : 0).Where(f => File.Exists(f) || Directory.Exists(f)).ToList();
        if (pdfTool)
        {
            _vm.ShowPdfTool = true;
            _vm.PdfTool.AddPaths(paths);
            // Emptied so paths already handed to the PDF tool are not also added as scanned pages.
            paths.Clear();
        }

        var scanners = _vm.LoadScannersAsync();
        // Only files become pages, so folders given without the flag are ignored. Both tasks run
        // concurrently and are awaited together.
        var files = _vm.AddFilesAsync(paths.Where(File.Exists).ToList());
        await Task.WhenAll(scanners, files);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        string message;
        // A running scan takes priority: with a scan in progress and unsaved pages, only the scan
        // warning is shown.
        if (_vm.IsScanning)
            message = "A scan is still running. Do you want to close the application anyway?";
        else if (_vm.IsDirty && _vm.HasPages)
        {
            int n = _vm.Pages.Count;
            // n = 1 gives "1 scanned page that hasn't been saved"; n = 3 gives "3 scanned pages
            // that haven't been saved".
            message = $"You have {n} scanned page{(n == 1 ? "" : "s")} that {(n == 1 ? "hasn't" : "haven't")} been saved. Do you want to close without saving?";
        }
        else
            message = "Do you want to close the application?";

        // Cancelling returns before SaveSettings, so settings are written only when the window
        // really closes.
        if (!ConfirmDialog.Ask(this, "Close Scany?", message)) { e.Cancel = true; return; }

        _vm.SaveSettings();
        base.OnClosing(e);
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        MessageBox.Show(this,
            "Scanning\n" +
            "  • Choose the scanner, paper source, color mode and resolution, then press Scan (F5).\n" +
            "  • With a document feeder, every page in the tray is scanned in one go.\n" +
            "  • Brightness, contrast and saturation apply to the next scan.\n\n" +
            "Pages\n" +
            "  • Click a page to select it, double-click (or Enter) to preview, drag to reorder.\n" +
            "  • Each page you click gets a number in the order you clicked. Apply order (Ctrl+Enter) rearranges the pages to match.\n" +
            "  • Ctrl+A select all · Ctrl+L / Ctrl+R rotate · Delete removes · Ctrl+Z undoes a delete.\n" +
            "  • Ctrl+O adds images or PDF pages from your computer.\n\n" +
            "Signatures and stamps\n" +
            "  • Add your signature or stamp images in Settings, or with the + button in the page preview.\n" +
            "  • Double-click a page, click a stamp below it, then click where it goes. Drag to move, corner to resize, top handle to rotate.\n" +
            "  • Apply to all pages puts the same stamp at the same spot on every page. Stamps are drawn into the pages when you save.\n\n" +
            "Saving\n" +
            "  • Save (Ctrl+S) writes every page, in order, to one PDF, or to separate JPEG / PNG files.\n" +
            "  • With pages selected, Save offers to write only those pages, in the order you picked them.\n\n" +
            "PDF to images\n" +
            "  • The second button on the left turns PDF files into A4 PNG images, one per page, named 01.png, 02.png…\n" +
            "  • Drop PDF files or whole folders onto the list, pick the resolution and the folder, then press Convert.\n\n" +
            "Scanner not listed? Make sure it is on, connected, and its driver is installed, then press the refresh button next to Select Scanner.",
            "Scany Help", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        // Three parts of the assembly version; the literal fallback is used only when the assembly
        // has no version.
        string version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        MessageBox.Show(this,
            "Scany\n" +
            $"Version {version}\n\n" +
            "Developed by LANVANIA TECHNOLOGIES L.L.C\n" +
            "lanvania.com\n\n" +
            $"© {DateTime.Now.Year} LANVANIA TECHNOLOGIES L.L.C. All rights reserved.\n\n" +
            "Third-party software\n" +
            "PDFsharp, © empira Software GmbH, licensed under the MIT License.\n" +
            ".NET, © .NET Foundation and Contributors, licensed under the MIT License.\n" +
            "PDF pages are rendered by the PDF engine built into Windows.",
            "About Scany", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);

        // Bare Enter previews the first selected page — unless you are typing in a
        // text box or an open drop-down has the focus.
        if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return;
        // These cases let Enter reach its control instead, e.g. NumberBox_KeyDown committing a
        // typed value or an open drop-down confirming its item.
        if (Keyboard.FocusedElement is TextBox
            || Keyboard.FocusedElement is ComboBox { IsDropDownOpen: true }
            || Keyboard.FocusedElement is ComboBoxItem) return;

        var page = _vm.SelectedInOrder().FirstOrDefault();
        // No preview unless the scan view is showing and at least one page is selected.
        if (page is null || !_vm.ShowScan) return;
        OpenPreview(page);
        // Marked handled only when a preview opened; otherwise Enter keeps routing to the focused
        // control.
        e.Handled = true;
    }

    // The brightness / contrast / saturation boxes: push the typed value to the
    // source, then refresh the box with the value the source accepted.
    private void NumberBox_Commit(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box) return;
        var expression = BindingOperations.GetBindingExpression(box, TextBox.TextProperty);
        expression?.UpdateSource();
        // Refreshing the target after updating the source makes the box show whatever the bound
        // property now holds, e.g. if its setter changed the typed value.
        expression?.UpdateTarget();
    }

    private void NumberBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // KeyEventArgs is a RoutedEventArgs, so the key handler can reuse the commit handler
        // directly.
        NumberBox_Commit(sender, e);
        ((TextBox)sender).SelectAll();
    }

    // --- page list: reorder by drag, preview by double-click, select by click ---

    private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement el || el.DataContext is not ScanPage page) return;

        // double-click → preview the page
        if (e.ClickCount == 2)
        {
            // Clearing the pending press stops the second click's mouse-up from toggling the
            // page's selection.
            OpenPreview(page);
            _pressedPage = null;
            e.Handled = true;
            return;
        }
        // Selection is deferred to mouse-up so that a press which becomes a drag does not toggle
        // the page.
        _pressedPage = page;
        _dragStart = e.GetPosition(this);
        _dragged = false;
    }

    private void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Toggles only when released over the same card that was pressed and no drag happened.
        if (sender is FrameworkElement el && el.DataContext is ScanPage page && page == _pressedPage && !_dragged)
            _vm.ToggleSelection(page);
        _pressedPage = null;
    }

    private void Card_MouseMove(object sender, MouseEventArgs e)
    {
        if (_pressedPage is null || e.LeftButton != MouseButtonState.Pressed) return;

        var d = e.GetPosition(this) - _dragStart;
        // Movement below both system minimum distances still counts as a click, not a drag.
        if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        _dragged = true;
        var page = _pressedPage;          // clear it first: the nested message loop swallows the mouse-up
        _pressedPage = null;
        // The payload is stored under the ScanPage type, which Card_DragOver and Card_Drop look
        // up.
        DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(typeof(ScanPage), page), DragDropEffects.Move);
    }

    private void Card_DragOver(object sender, DragEventArgs e)
    {
        // Only a page payload from a card drag is accepted here; anything else shows the no-drop
        // cursor.
        e.Effects = e.Data.GetDataPresent(typeof(ScanPage)) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void Card_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(ScanPage)) is not ScanPage dragged) return;
        // Dropping a card on itself, or on something that is not a page, does nothing.
        if (sender is not FrameworkElement el || el.DataContext is not ScanPage target || target == dragged) return;
        // The target's current index is the destination, e.g. dropping onto the card at index 2
        // asks MovePage to put the dragged page at 2.
        _vm.MovePage(dragged, _vm.Pages.IndexOf(target));
        e.Handled = true;
    }

    // Files dropped on the page list outside a card are added as pages, like Add files.
    private void Pages_DragOver(object sender, DragEventArgs e)
    {
        // File drops are refused while the view model reports busy.
        e.Effects = !_vm.IsBusy && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Pages_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        // Every dropped path is passed on unfiltered, so the view model decides what it can add.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] items) await _vm.AddFilesAsync(items);
    }

    private void OpenPreview(ScanPage page)
    {
        // Receives the whole page list, the page's index and the stamp settings; ShowDialog blocks
        // this window until the preview closes.
        new PreviewWindow(_vm.Pages, _vm.Pages.IndexOf(page), _vm.Stamps, _vm.StampsAutoTransparent)
        {
            Owner = this
        }.ShowDialog();
    }

    // --- PDF → Image tool ---

    // a click on a job toggles its checkbox (rows are highlighted while selected)
    private void PdfRow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Toggled on release, so a row click behaves like clicking its checkbox.
        if (sender is FrameworkElement { DataContext: PdfJob job })
            job.IsSelected = !job.IsSelected;
    }

    private void PdfArea_DragOver(object sender, DragEventArgs e)
    {
        // Drops are refused while a conversion is running.
        e.Effects = !_vm.PdfTool.IsConverting && e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void PdfArea_Drop(object sender, DragEventArgs e)
    {
        // Files and folders alike go to AddPaths, as with the command-line tool mode.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] items) _vm.PdfTool.AddPaths(items);
        e.Handled = true;
    }
}
