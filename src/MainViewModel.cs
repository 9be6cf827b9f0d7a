/*
 * Main-window view model that holds the scanner choice and scan options, the working list of
 * pages, and the commands that scan, import, rotate, delete, reorder, stamp and save those pages.
 * Option setters write straight into the shared AppSettings object, which is written to disk on
 * scan, on save and through SaveSettings. Choosing a scanner loads its capabilities, which rebuild
 * the paper sources and resolutions. Pages enter through AddPage from scan progress, decoded image
 * files or rendered PDFs. The Pages change handler hooks each page, renumbers the list and keeps
 * selection numbers compact. The three busy flags gate the commands' CanExecute checks, and a
 * timed toast offers Undo after a delete or Show in folder after a save.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Scany.Imaging;
using Scany.Models;
using Scany.Scanning;
using Microsoft.Win32;

namespace Scany;

/// <summary>Main window view model. Not thread safe — use from the UI thread only.</summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Used as the list before any scanner is chosen, and whenever a scanner reports no resolution
    /// between 50 and 2400.
    /// </summary>
    private static readonly int[] StandardResolutions = [75, 150, 200, 300, 600, 1200];

    /// <summary>
    /// Loaded once here; the setters below change it in memory, and it reaches disk only through
    /// the Save calls in ScanAsync, SaveAsync and SaveSettings.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    private ScannerInfo? _selectedScanner;
    private Option<PaperSource>? _selectedPaperSource;
    private Option<ColorMode>? _selectedColorMode;
    private Option<int>? _selectedResolution;
    private Option<ScanArea>? _selectedScanArea;
    private int _brightness;
    private int _contrast;
    private int _saturation;
    private bool _showSettings;
    private bool _showPdfTool;
    private Option<int>? _selectedPdfQuality;
    private bool _isLoadingScanners;
    private bool _isScanning;
    private bool _isSaving;
    private bool _isImporting;
    private string? _errorMessage;
    private string? _toastText;
    private string? _toastActionText;
    /// <summary>
    /// Pages removed by the most recent delete, paired with their former indices in ascending
    /// order. While this is non-null, Undo is enabled; HideToast clears it, so Undo lasts only as
    /// long as the toast.
    /// </summary>
    private List<(int Index, ScanPage Page)>? _lastDeleted;
    /// <summary>
    /// Runs when the toast button is pressed; null when the toast has no button.
    /// </summary>
    private Action? _toastAction;
    /// <summary>
    /// Each toast stays up for eight seconds unless it is replaced or dismissed sooner.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(8) };

    public ObservableCollection<ScannerInfo> Scanners { get; } = [];
    public ObservableCollection<Option<PaperSource>> PaperSources { get; } = [];
    public ObservableCollection<Option<int>> Resolutions { get; } = [];
    public StampLibrary Stamps { get; } = new();
    public ObservableCollection<ScanPage> Pages { get; } = [];

    public MainViewModel()
    {
        // The PDF tool shares this settings object and reports through this view model's toast.
        PdfTool = new PdfToolViewModel(_settings, ShowToast);
        Stamps.Load();
        // The preview window adds stamps to the library too, so HasStamps follows the list itself.
        Stamps.Items.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasStamps));
        ColorModes = [new(ColorMode.Color, "Color"), new(ColorMode.Grayscale, "Grayscale"), new(ColorMode.BlackWhite, "Black & White")];
        // Goes through the SelectedResolution setter, so _settings.Dpi is written back: it stays
        // the same if the stored value is in the list, and otherwise becomes the entry nearest
        // 300.
        SetResolutions(StandardResolutions, _settings.Dpi);
        ScanAreas = [new(ScanArea.Entire, "Entire Scan Area"), new(ScanArea.A4, "A4 (210 × 297 mm)"), new(ScanArea.A5, "A5 (148 × 210 mm)"), new(ScanArea.Letter, "Letter (8.5 × 11 in)"), new(ScanArea.Legal, "Legal (8.5 × 14 in)")];
        PdfQualities = [new(60, "Smaller file"), new(85, "Balanced (Recommended)"), new(95, "Best quality")];

        // Stored values are matched against the enum names. A missing or unknown value falls back
        // to the first entry, or to 85 ("Balanced") for PDF quality.
        _selectedColorMode = ColorModes.FirstOrDefault(o => o.Value.ToString() == _settings.ColorMode) ?? ColorModes[0];
        _selectedScanArea = ScanAreas.FirstOrDefault(o => o.Value.ToString() == _settings.ScanArea) ?? ScanAreas[0];
        _selectedPdfQuality = PdfQualities.FirstOrDefault(o => o.Value == _settings.PdfQuality) ?? PdfQualities[1];

        // Subscribed before any page exists, so every page that is ever added gets hooked.
        Pages.CollectionChanged += OnPagesChanged;
        _toastTimer.Tick += (_, _) => HideToast();

        // These CanExecute checks are re-evaluated when CommandManager.InvalidateRequerySuggested
        // runs, which each async operation calls once it ends.
        ScanCommand = new RelayCommand(async () => await ScanAsync(), () => CanScan);
        RefreshScannersCommand = new RelayCommand(async () => await LoadScannersAsync(), () => !IsScanning && !IsLoadingScanners);
        RotateLeftCommand = new RelayCommand(() => RotateSelected(-90), () => SelectedCount > 0 && !IsBusy);
        RotateRightCommand = new RelayCommand(() => RotateSelected(90), () => SelectedCount > 0 && !IsBusy);
        DeleteCommand = new RelayCommand(DeleteSelected, () => SelectedCount > 0 && !IsBusy);
        UndoCommand = new RelayCommand(UndoDelete, () => _lastDeleted is not null);
        SelectAllCommand = new RelayCommand(() => AllSelected = true, () => HasPages);
        SaveCommand = new RelayCommand(async () => await SaveAsync(), () => HasPages && !IsBusy);
        ImportCommand = new RelayCommand(async () => await ImportAsync(), () => !IsBusy);
        // For a delete toast the action is UndoDelete; HideToast then runs a second time, which
        // has no further effect.
        ToastActionCommand = new RelayCommand(() => { _toastAction?.Invoke(); HideToast(); });
        DismissErrorCommand = new RelayCommand(() => ErrorMessage = null);
        ShowScanPanelCommand = new RelayCommand(() => SetPanel(settings: false, pdfTool: false));
        ShowSettingsPanelCommand = new RelayCommand(() => SetPanel(settings: true, pdfTool: false));
        ShowPdfToolPanelCommand = new RelayCommand(() => SetPanel(settings: false, pdfTool: true));
        ApplyOrderCommand = new RelayCommand(ApplyOrder, () => CanApplyOrder && !IsBusy);
        AddStampCommand = new RelayCommand(AddStamp);
        // Any command parameter that is not a Stamp is ignored.
        RemoveStampCommand = new RelayCommand(p => { if (p is Stamp s) RemoveStamp(s); });
    }

    // ---- Scanner settings ----

    public IReadOnlyList<Option<ColorMode>> ColorModes { get; }
    public IReadOnlyList<Option<ScanArea>> ScanAreas { get; }
    public IReadOnlyList<Option<int>> PdfQualities { get; }

    public ScannerInfo? SelectedScanner
    {
        get => _selectedScanner;
        set
        {
            // Picking the scanner that is already selected does not reload its capabilities.
            if (Equals(_selectedScanner, value)) return;
            _selectedScanner = value;
            OnPropertyChanged();
            if (value is not null)
            {
                _settings.ScannerId = value.Id;
                // Not awaited. LoadCapabilitiesAsync checks afterwards that this scanner is still
                // selected before it applies anything.
                _ = LoadCapabilitiesAsync(value);
            }
        }
    }

    /// <summary>
    /// Unlike the setters next to it, this one accepts null, for example when the scanner offers no
    /// sources, and CanScan is then false.
    /// </summary>
    public Option<PaperSource>? SelectedPaperSource { get => _selectedPaperSource; set { _selectedPaperSource = value; if (value is not null) _settings.PaperSource = value.Value.ToString(); OnPropertyChanged(); } }
    /// <summary>
    /// A null from the binding is ignored, so both the previous choice and the stored setting stay.
    /// IsColor is raised as well because it derives from this value.
    /// </summary>
    public Option<ColorMode>? SelectedColorMode { get => _selectedColorMode; set { if (value is null) return; _selectedColorMode = value; _settings.ColorMode = value.Value.ToString(); OnPropertyChanged(); OnPropertyChanged(nameof(IsColor)); } }
    public bool IsColor => SelectedColorMode?.Value == ColorMode.Color;
    public Option<int>? SelectedResolution { get => _selectedResolution; set { if (value is null) return; _selectedResolution = value; _settings.Dpi = value.Value; OnPropertyChanged(); } }
    public Option<ScanArea>? SelectedScanArea { get => _selectedScanArea; set { if (value is null) return; _selectedScanArea = value; _settings.ScanArea = value.Value.ToString(); OnPropertyChanged(); } }

    /// <summary>
    /// Each value is kept in -100..100 (150 becomes 100). These three values are not written to the
    /// settings.
    /// </summary>
    public int Brightness { get => _brightness; set { _brightness = Math.Clamp(value, -100, 100); OnPropertyChanged(); } }
    public int Contrast { get => _contrast; set { _contrast = Math.Clamp(value, -100, 100); OnPropertyChanged(); } }
    public int Saturation { get => _saturation; set { _saturation = Math.Clamp(value, -100, 100); OnPropertyChanged(); } }

    public PdfToolViewModel PdfTool { get; }

    public bool ShowSettings
    {
        get => _showSettings;
        // Clearing the settings panel while it is shown returns to the scan panel, because
        // SetPanel never leaves both flags true. Clearing it while it is hidden does nothing.
        set { if (value) SetPanel(true, false); else if (_showSettings) SetPanel(false, _showPdfTool); }
    }

    public bool ShowPdfTool
    {
        get => _showPdfTool;
        set { if (value) SetPanel(false, true); else if (_showPdfTool) SetPanel(_showSettings, false); }
    }

    public bool ShowScan
    {
        // Derived value: true whenever neither of the other two panels is shown.
        get => !_showSettings && !_showPdfTool;
        set { if (value) SetPanel(false, false); }
    }

    /// <summary>
    /// This is the only place that changes the two panel flags. It raises all three panel
    /// properties together so the mutually exclusive panels stay consistent, and it does nothing
    /// when the state is unchanged.
    /// </summary>
    private void SetPanel(bool settings, bool pdfTool)
    {
        if (_showSettings == settings && _showPdfTool == pdfTool)
        {
            return;
        }

        _showSettings = settings;
        _showPdfTool = pdfTool;
        OnPropertyChanged(nameof(ShowSettings));
        OnPropertyChanged(nameof(ShowPdfTool));
        OnPropertyChanged(nameof(ShowScan));
    }
    public Option<int>? SelectedPdfQuality { get => _selectedPdfQuality; set { if (value is null) return; _selectedPdfQuality = value; _settings.PdfQuality = value.Value; OnPropertyChanged(); } }
    public bool OpenAfterSave { get => _settings.OpenAfterSave; set { _settings.OpenAfterSave = value; OnPropertyChanged(); } }
    public bool HasStamps => Stamps.Items.Count > 0;
    public bool StampsAutoTransparent
    {
        get => _settings.StampsAutoTransparent;
        set { _settings.StampsAutoTransparent = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Adds every picked file to the stamp library with the current auto-transparency option. A
    /// file that throws does not stop the rest; the failed names are reported together at the end.
    /// </summary>
    private void AddStamp()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Add a signature or stamp",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var failed = new List<string>();
        foreach (var file in dialog.FileNames)
        {
            try
            {
                Stamps.Add(file, StampsAutoTransparent);
            }
            catch
            {
                failed.Add(Path.GetFileName(file));
            }
        }
        if (failed.Count > 0)
        {
            ErrorMessage = "Could not open: " + string.Join(", ", failed);
        }
    }

    private void RemoveStamp(Stamp stamp)
    {
        // Counts placements of this exact stamp instance across all pages, compared by reference
        // rather than by name.
        var used = Pages.Sum(p => p.Stamps.Count(s => ReferenceEquals(s.Stamp, stamp)));
        var scope = used > 0
            ? $"\"{stamp.Name}\" is placed on {used} page{(used == 1 ? "" : "s")} right now. Removing it from the library also takes it off those pages."
            : $"Remove \"{stamp.Name}\" from your signatures and stamps? The image file is deleted from Scany's folder.";
        // The warning text depends on whether the stamp is placed anywhere. Cancelling leaves both
        // the pages and the library untouched.
        if (!ConfirmDialog.Ask(System.Windows.Application.Current.MainWindow, "Remove stamp?", scope))
        {
            return;
        }

        // Placements are taken off the pages before the library entry is removed. The ToList
        // snapshot lets them be removed from page.Stamps while looping.
        foreach (var page in Pages)
        {
            foreach (var placement in page.Stamps.Where(s => ReferenceEquals(s.Stamp, stamp)).ToList())
            {
                page.Stamps.Remove(placement);
            }
        }
        try
        {
            Stamps.Remove(stamp);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the file cannot be deleted, the placements are already gone from the pages, and
            // only the message is shown.
            ErrorMessage = $"Could not delete \"{stamp.Name}\": {ex.Message}";
        }
    }

    // ---- UI state ----

    public bool IsLoadingScanners { get => _isLoadingScanners; private set { _isLoadingScanners = value; OnPropertyChanged(); OnPropertyChanged(nameof(ScannerPlaceholder)); } }
    /// <summary>
    /// Null once scanners exist. It is raised only through the IsLoadingScanners setter, which
    /// LoadScannersAsync clears after the list has been filled.
    /// </summary>
    public string? ScannerPlaceholder => IsLoadingScanners ? "Looking for scanners…" : Scanners.Count == 0 ? "No scanner found" : null;
    public bool IsScanning { get => _isScanning; private set { _isScanning = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsBusy)); OnPropertyChanged(nameof(ScanButtonText)); } }
    public bool IsSaving { get => _isSaving; private set { _isSaving = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsBusy)); OnPropertyChanged(nameof(SaveButtonText)); } }
    public bool IsImporting { get => _isImporting; private set { _isImporting = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsBusy)); } }
    /// <summary>
    /// Each of the three flag setters raises IsBusy, so bindings see every change.
    /// </summary>
    public bool IsBusy => IsScanning || IsSaving || IsImporting;
    public string ScanButtonText => IsScanning ? "Scanning…" : "Scan";
    public string SaveButtonText => IsSaving ? "Saving…" : "Save";
    /// <summary>
    /// A paper source exists only after capabilities load, so Scan stays disabled until then.
    /// </summary>
    private bool CanScan => SelectedScanner is not null && SelectedPaperSource is not null && !IsBusy && !IsLoadingScanners;

    public string? ErrorMessage { get => _errorMessage; set { _errorMessage = value; OnPropertyChanged(); } }
    /// <summary>
    /// This raises no change notification. It is set by adds, rotations, deletes, moves, reorders
    /// and stamp changes, and cleared only by a save of every page.
    /// </summary>
    public bool IsDirty { get; private set; }
    public string? ToastText { get => _toastText; private set { _toastText = value; OnPropertyChanged(); } }
    public string? ToastActionText { get => _toastActionText; private set { _toastActionText = value; OnPropertyChanged(); } }

    public bool HasPages => Pages.Count > 0;
    /// <summary>
    /// Counted again on every read by walking all pages.
    /// </summary>
    public int SelectedCount => Pages.Count(p => p.IsSelected);
    public string SelectionSuffix => $" / {Pages.Count} Selected";

    /// <summary>Selected pages in the order the user picked them.</summary>
    public List<ScanPage> SelectedInOrder() =>
        Pages.Where(p => p.IsSelected).OrderBy(p => p.SelectionOrder).ToList();

    /// <summary>True when at least two pages are selected and they don't match the current page order.</summary>
    public bool CanApplyOrder
    {
        get
        {
            // Example: with pages A,B,C, picking C then A gives [C,A]; C is at index 2, not 0, so
            // the result is true. Picking A then B matches indices 0 and 1, so there is nothing to
            // apply.
            var selected = SelectedInOrder();
            if (selected.Count < 2)
            {
                return false;
            }

            for (var i = 0; i < selected.Count; i++)
            {
                if (Pages.IndexOf(selected[i]) != i)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Read as false when nothing is selected (including an empty list), true when every page is
    /// selected, and null for a partial selection. Writing true selects every page; writing false
    /// or null clears them all.
    /// </summary>
    public bool? AllSelected
    {
        get { var sel = SelectedCount; return sel == 0 ? false : sel == Pages.Count ? true : null; }
        set { foreach (var p in Pages) p.IsSelected = value == true; }
    }

    // ---- Commands ----

    public ICommand ScanCommand { get; }
    public ICommand RefreshScannersCommand { get; }
    public ICommand RotateLeftCommand { get; }
    public ICommand RotateRightCommand { get; }
    public ICommand DeleteCommand { get; }
    public ICommand UndoCommand { get; }
    public ICommand SelectAllCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ImportCommand { get; }
    public ICommand ToastActionCommand { get; }
    public ICommand DismissErrorCommand { get; }
    public ICommand ShowScanPanelCommand { get; }
    public ICommand ShowSettingsPanelCommand { get; }
    public ICommand ShowPdfToolPanelCommand { get; }
    public ICommand ApplyOrderCommand { get; }
    public ICommand AddStampCommand { get; }
    public ICommand RemoveStampCommand { get; }

    // ---- Scanning ----

    public async Task LoadScannersAsync()
    {
        IsLoadingScanners = true;
        ErrorMessage = null;
        // Keeps the current scanner across a refresh, or the saved one on the first load.
        var keepId = SelectedScanner?.Id ?? _settings.ScannerId;
        try
        {
            var found = await WiaScanner.ListScannersAsync();
            Scanners.Clear();
            foreach (var s in found) Scanners.Add(s);
            // Goes through the setter, which starts loading capabilities when the choice changes.
            SelectedScanner = Scanners.FirstOrDefault(s => s.Id == keepId) ?? Scanners.FirstOrDefault();
            // A null selection makes the setter return early, so stale paper sources are cleared
            // here and CanScan becomes false.
            if (SelectedScanner is null) PaperSources.Clear();
        }
        catch (Exception ex)
        {
            Scanners.Clear();
            PaperSources.Clear();
            ErrorMessage = ex is ScanException ? ex.Message : "Could not list scanners: " + ex.Message;
        }
        finally
        {
            IsLoadingScanners = false;
            // Completion does not come from user input, so the command states are refreshed by
            // hand.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private async Task LoadCapabilitiesAsync(ScannerInfo scanner)
    {
        // Remember what the user picked before this scanner was chosen, so a settings round-trip keeps it.
        var keep = SelectedPaperSource?.Value.ToString() ?? _settings.PaperSource;
        ScannerCapabilities caps;
        try
        {
            caps = await WiaScanner.GetCapabilitiesAsync(scanner.Id);
        }
        catch (Exception ex)
        {
            // On failure, glass only and no resolutions are used, so the standard resolution list
            // applies.
            caps = new ScannerCapabilities([PaperSource.Glass], []);
            ErrorMessage = ex is ScanException ? ex.Message : "Could not read scanner options: " + ex.Message;
        }

        // The user picked another scanner while this one was loading; its stale result is dropped
        // so it cannot overwrite the newer lists.
        if (!Equals(SelectedScanner, scanner)) return;

        // Keeps 50..2400 inclusive; for example [25, 100, 4800] becomes [100].
        var dpis = caps.Resolutions.Where(d => d is >= 50 and <= 2400).ToList();
        SetResolutions(dpis.Count > 0 ? dpis : StandardResolutions, SelectedResolution?.Value ?? _settings.Dpi);

        PaperSources.Clear();
        foreach (var source in caps.Sources)
        {
            PaperSources.Add(new(source, source switch
            {
                PaperSource.Feeder => "Feeder (ADF)",
                PaperSource.Duplex => "Feeder, both sides",
                _ => "Glass"
            }));
        }
        // Falls back to the first source when the earlier one is not offered. With no sources at
        // all this is null, and scanning stays disabled.
        SelectedPaperSource = PaperSources.FirstOrDefault(o => o.Value.ToString() == keep) ?? PaperSources.FirstOrDefault();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Rebuilds the list and selects the preferred value if it is present, otherwise the entry
    /// closest to 300: from [100, 400] that is 400 (distance 100 against 200). Ties go to the
    /// earlier entry. Both callers pass a non-empty list, which First needs.
    /// </summary>
    private void SetResolutions(IReadOnlyList<int> dpis, int preferred)
    {
        Resolutions.Clear();
        foreach (var dpi in dpis)
            Resolutions.Add(new(dpi, dpi == 300 ? "300 DPI (Recommended)" : $"{dpi} DPI"));
        var pick = Resolutions.FirstOrDefault(o => o.Value == preferred)
                   ?? Resolutions.OrderBy(o => Math.Abs(o.Value - 300)).First();
        SelectedResolution = pick;
    }

    private async Task ScanAsync()
    {
        if (SelectedScanner is null || SelectedPaperSource is null) return;
        ErrorMessage = null;
        IsScanning = true;
        // Written before scanning, so the chosen options persist even if the scan fails.
        _settings.Save();

        // The null-forgiving selections are set by the constructor and SetResolutions. Saturation
        // is sent as 0 unless color is chosen.
        var request = new ScanSettings(SelectedScanner.Id, SelectedPaperSource.Value, SelectedColorMode!.Value,
            SelectedResolution!.Value, SelectedScanArea!.Value, Brightness, Contrast, IsColor ? Saturation : 0);
        // Progress<T> invokes its delegate on the UI thread, even though the scan runs on a dedicated STA thread.
        var progress = new Progress<BitmapSource>(AddPage);
        try
        {
            // Pages that arrived through progress before a failure stay in the list.
            await WiaScanner.ScanAsync(request, progress);
        }
        catch (ScanException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Scanning failed: " + ex.Message;
        }
        finally
        {
            IsScanning = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private void AddPage(BitmapSource image)
    {
        // Appended at the end; the CollectionChanged handler then hooks and numbers the new page.
        Pages.Add(new ScanPage(image));
        IsDirty = true;
    }

    // ---- Importing ----

    private async Task ImportAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Add images or PDF",
            Filter = "Images and PDF|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;*.gif;*.pdf"
                     + "|Images|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff;*.gif|PDF documents|*.pdf|All files|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog() != true) return;
        await AddFilesAsync(dialog.FileNames);
    }

    /// <summary>Adds images and PDFs to the end of the page list (drag and drop uses this too).</summary>
    public async Task AddFilesAsync(IReadOnlyList<string> files)
    {
        // An empty list returns before the busy flag is touched.
        if (files.Count == 0) return;
        var failed = new List<string>();
        IsImporting = true;
        try
        {
            await AddFilesCoreAsync(files, failed);
        }
        finally
        {
            IsImporting = false;
            CommandManager.InvalidateRequerySuggested();
        }

        // Reported after IsImporting is cleared. Pages from the files that did open are kept.
        if (failed.Count > 0)
        {
            ErrorMessage = "Could not open: " + string.Join(", ", failed);
        }
    }

    private async Task AddFilesCoreAsync(IReadOnlyList<string> files, List<string> failed)
    {
        // Sorted by extension alone, ignoring case; anything that is not a PDF is tried as an
        // image.
        var pdfs = files.Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
        // Except returns distinct items, so an image path listed twice is decoded only once.
        var others = files.Except(pdfs).ToList();

        // Decoding and rendering both run off the UI thread; pages come back as frozen bitmaps and land one at a time.
        var decoded = await Task.Run(() =>
        {
            var frames = new List<BitmapSource>();
            foreach (var file in others)
            {
                try
                {
                    using var stream = File.OpenRead(file);
                    // OnLoad reads all pixel data before the stream is disposed. A multi-frame
                    // file such as a TIFF yields one page per frame. Freezing lets the UI thread
                    // use frames created on this worker thread.
                    var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    foreach (var bitmapFrame in decoder.Frames)
                    {
                        bitmapFrame.Freeze();
                        frames.Add(bitmapFrame);
                    }
                }
                catch
                {
                    // failed is written here on the worker thread, and later by the PDF loop on
                    // the UI thread.
                    lock (failed) failed.Add(Path.GetFileName(file));
                }
            }

            return frames;
        });
        // All decoded images are added on the UI thread, in file order, after decoding finishes.
        foreach (var image in decoded)
        {
            AddPage(image);
        }

        // PDF pages are rendered at the selected resolution capped at 300: 600 gives 300, 150
        // gives 150, and no selection gives 300.
        var dpi = Math.Min(SelectedResolution?.Value ?? 300, 300);
        foreach (var pdf in pdfs)
        {
            // One at a time: a bitmap is another 24 MB at 300 dpi, and a busy PC should not pile up several of them.
            var onPage = new Progress<BitmapSource>(AddPage);
            try
            {
                // Each rendered page reaches AddPage on the UI thread through Progress. A PDF that
                // fails partway keeps the pages already added and is also listed as failed.
                await Task.Run(() => PdfRenderer.RenderPagesAsync(pdf, dpi, onPage));
            }
            catch
            {
                failed.Add(Path.GetFileName(pdf));
            }
        }
    }

    // ---- Page actions ----

    private void RotateSelected(int degrees)
    {
        // Turns by the given degrees: -90 to the left, 90 to the right.
        foreach (var p in Pages.Where(p => p.IsSelected)) p.Rotate(degrees);
        IsDirty = true;
    }

    private void DeleteSelected()
    {
        // Each selected page is paired with its current index, in ascending order.
        var selected = Pages.Select((p, i) => (Index: i, Page: p)).Where(x => x.Page.IsSelected).ToList();
        if (selected.Count == 0) return;
        // Remove from the end so the remaining indices stay valid.
        for (var i = selected.Count - 1; i >= 0; i--) Pages.RemoveAt(selected[i].Index);
        // Clearing IsSelected after removal means the handlers are already unhooked, so the
        // selection order is not recompacted per page; the insert on undo recompacts them.
        foreach (var (_, page) in selected) page.IsSelected = false;
        // Replaces any earlier set, so only the latest delete can be undone.
        _lastDeleted = selected;
        IsDirty = true;
        ShowToast(selected.Count == 1 ? "1 page deleted" : $"{selected.Count} pages deleted", "Undo", UndoDelete);
    }

    private void UndoDelete()
    {
        if (_lastDeleted is null) return;
        // Insert in ascending index order so each page lands where it was.
        foreach (var (index, page) in _lastDeleted)
            Pages.Insert(Math.Min(index, Pages.Count), page);
        _lastDeleted = null;
        HideToast();
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// The resulting IsSelected change gives the page a selection number or releases it, through
    /// OnPagePropertyChanged.
    /// </summary>
    public void ToggleSelection(ScanPage page) => page.IsSelected = !page.IsSelected;

    public void MovePage(ScanPage page, int newIndex)
    {
        var from = Pages.IndexOf(page);
        if (from < 0) return;
        // Out-of-range targets are clamped; asking for index 10 in a four-page list moves the page
        // to the end (3).
        newIndex = Math.Clamp(newIndex, 0, Pages.Count - 1);
        if (from == newIndex) return;
        Pages.Move(from, newIndex);
        IsDirty = true;
    }

    /// <summary>
    /// Puts the selected pages first in picking order, followed by the unselected pages in their
    /// current order. Example: with A,B,C,D, picking D then B gives D,B,A,C. Moves skip compaction
    /// in OnPagesChanged, so the selection numbers are kept.
    /// </summary>
    private void ApplyOrder()
    {
        var ordered = SelectedInOrder();
        ordered.AddRange(Pages.Where(p => !p.IsSelected));
        for (var i = 0; i < ordered.Count; i++)
        {
            var from = Pages.IndexOf(ordered[i]);
            // Each Move only shifts positions at or after i, so pages already placed stay where
            // they are.
            if (from != i) Pages.Move(from, i);
        }

        IsDirty = true;
        ShowToast("Pages reordered");
    }

    private void UpdateSelectionOrder(ScanPage page)
    {
        if (page.IsSelected)
        {
            // A newly selected page takes the highest number plus one (with 1 and 2 in use it gets
            // 3). A page that already has a number keeps it.
            if (page.SelectionOrder == 0) page.SelectionOrder = Pages.Max(p => p.SelectionOrder) + 1;
        }
        else if (page.SelectionOrder != 0)
        {
            page.SelectionOrder = 0;
            // Deselecting renumbers the rest 1..n in the same relative order: deselecting number 2
            // of 1,2,3 leaves 1,2.
            CompactSelectionOrder();
        }
    }

    private void CompactSelectionOrder()
    {
        // An unselected page holds no number, so one restored by Undo takes the next number when
        // it is picked again instead of keeping its old one.
        foreach (var page in Pages.Where(p => !p.IsSelected)) page.SelectionOrder = 0;
        // Numbers start at 1 and follow picking order.
        var n = 0;
        foreach (var page in SelectedInOrder()) page.SelectionOrder = ++n;
    }

    // ---- Saving ----

    private async Task SaveAsync()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save scan",
            FileName = $"Scan {DateTime.Now:yyyy-MM-dd HHmm}",
            Filter = "PDF document (*.pdf)|*.pdf|JPEG images (*.jpg)|*.jpg|PNG images (*.png)|*.png",
            AddExtension = true,
            InitialDirectory = Directory.Exists(_settings.LastSaveFolder)
                ? _settings.LastSaveFolder
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // Both lists are snapshots taken before any dialog opens.
        var selectedPages = SelectedInOrder();
        var pagesToSave = Pages.ToList();
        // The question appears only when the selection is a strict subset or is reordered;
        // selecting every page in list order simply saves all of them.
        if (selectedPages.Count > 0 && (selectedPages.Count < Pages.Count || CanApplyOrder))
        {
            // At most eight page numbers are listed, followed by an ellipsis.
            var names = string.Join(", ", selectedPages.Take(8).Select(p => p.Number)) + (selectedPages.Count > 8 ? ", …" : "");
            var detail = selectedPages.Count == 1
                ? $"You picked page {names}."
                : $"You picked {selectedPages.Count} pages in this order: {names}.";
            var selectedOnly = ConfirmDialog.Choose(System.Windows.Application.Current.MainWindow, "Which pages?",
                $"{detail}\nSave only {(selectedPages.Count == 1 ? "that page" : "those, in that order")}, or all {Pages.Count} pages as they are listed?",
                $"Selected ({selectedPages.Count})", $"All pages ({Pages.Count})");
            // Null means the choice dialog was dismissed, which cancels the whole save.
            if (selectedOnly is null)
            {
                return;
            }

            if (selectedOnly == true) pagesToSave = selectedPages;
        }

        if (dialog.ShowDialog() != true) return;

        var path = dialog.FileName;
        var quality = SelectedPdfQuality!.Value;
        // The output format is decided by the extension of the chosen path; anything other than
        // .pdf goes through SaveImages.
        var isPdf = Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);
        IsSaving = true;
        ErrorMessage = null;
        try
        {
            // Stamping is quick; yield between pages that have one so the indicator moves.
            var images = new List<BitmapSource>(pagesToSave.Count);
            foreach (var page in pagesToSave)
            {
                // Compositing runs on the UI thread for each page; a yield follows only pages that
                // carry stamps.
                images.Add(StampImage.Composite(page));
                if (page.HasStamps) await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
            }

            // Files are written on a worker thread. The result is the list of written paths, and
            // its first entry is used below.
            var saved = await Task.Run(() =>
            {
                if (isPdf)
                {
                    PdfExporter.SavePdf(path, images, quality);
                    return [path];
                }

                return PdfExporter.SaveImages(path, images);
            });
            // Only saving everything makes the document match what is on screen; a partial save leaves it unsaved.
            if (pagesToSave.Count == Pages.Count) IsDirty = false;
            // The folder is remembered and becomes the starting folder of the next save dialog.
            _settings.LastSaveFolder = Path.GetDirectoryName(path);
            _settings.Save();

            var first = saved[0];
            var label = saved.Count == 1 ? Path.GetFileName(first) : $"{saved.Count} images";
            ShowToast("Saved " + label, "Show in folder", () => RevealInExplorer(first));
            // The file is opened afterwards only for PDFs, never for image sets.
            if (OpenAfterSave && isPdf) OpenFile(path);
        }
        catch (IOException ex)
        {
            // Save failures are shown in a message box rather than in the ErrorMessage banner.
            System.Windows.MessageBox.Show("Could not save the file. It may be open in another program.\n\n" + ex.Message,
                "Save failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        catch (UnauthorizedAccessException)
        {
            System.Windows.MessageBox.Show("You don't have permission to save in that folder. Choose another location.",
                "Save failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            IsSaving = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }

    private static void OpenFile(string path)
    {
        // Shell execution opens the file in its default program; any failure is ignored.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch { /* no handler for the file type */ }
    }

    private static void RevealInExplorer(string path)
    {
        // The /select switch opens the folder with the file highlighted.
        try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); }
        catch { }
    }

    /// <summary>
    /// Lets the window write the current settings to disk, for example when it closes.
    /// </summary>
    public void SaveSettings() => _settings.Save();

    // ---- Toast ----

    private void ShowToast(string text, string? actionText = null, Action? action = null)
    {
        // A new toast replaces the previous text and action. It does not clear _lastDeleted, so a
        // pending Undo stays available until the toast hides.
        ToastText = text;
        ToastActionText = actionText;
        _toastAction = action;
        _toastTimer.Stop();
        // Restarting the timer gives every toast its full eight seconds.
        _toastTimer.Start();
    }

    private void HideToast()
    {
        _toastTimer.Stop();
        ToastText = null;
        ToastActionText = null;
        _toastAction = null;
        // Hiding the toast ends the undo window, whether by timeout, by a button press or by Undo
        // itself.
        _lastDeleted = null;
    }

    private void OnPagesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Removed pages are unhooked and added ones hooked; a Replace carries both lists.
        if (e.OldItems is not null)
            foreach (ScanPage p in e.OldItems) Unhook(p);
        if (e.NewItems is not null)
            foreach (ScanPage p in e.NewItems) Hook(p);
        // A Reset supplies no item lists, so each page still present is unhooked and then hooked
        // again, which avoids a double subscription.
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
        {
            foreach (var p in Pages) { Unhook(p); Hook(p); }
        }

        // Keep displayed page numbers in step with the collection.
        for (var i = 0; i < Pages.Count; i++) Pages[i].Number = i + 1;
        // Moves keep the selection numbers that reordering relies on; adds, removes and resets
        // compact them.
        if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Move)
        {
            CompactSelectionOrder();
        }

        OnPropertyChanged(nameof(HasPages));
        RaiseSelectionChanged();
    }

    private void Hook(ScanPage p)
    {
        p.PropertyChanged += OnPagePropertyChanged;
        p.StampsChanged += OnPageStampsChanged;
    }

    private void Unhook(ScanPage p)
    {
        p.PropertyChanged -= OnPagePropertyChanged;
        p.StampsChanged -= OnPageStampsChanged;
    }

    /// <summary>
    /// Any stamp change on a page marks the document unsaved.
    /// </summary>
    private void OnPageStampsChanged(object? sender, EventArgs e) => IsDirty = true;

    private void OnPagePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only selection changes matter here; other page property changes are ignored.
        if (e.PropertyName != nameof(ScanPage.IsSelected)) return;
        UpdateSelectionOrder((ScanPage)sender!);
        RaiseSelectionChanged();
    }

    /// <summary>
    /// Raises every selection-derived property together and refreshes the command states.
    /// </summary>
    private void RaiseSelectionChanged()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectionSuffix));
        OnPropertyChanged(nameof(AllSelected));
        OnPropertyChanged(nameof(CanApplyOrder));
        CommandManager.InvalidateRequerySuggested();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name when none is passed.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
