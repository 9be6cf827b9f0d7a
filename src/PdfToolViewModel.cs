/*
 * Lists PDF files and converts the checked ones into PNG page images through PdfRenderer. AddPaths
 * fills Jobs and starts a page-count read for each new job without awaiting it. ConvertCommand
 * runs ConvertAsync, which takes the checked jobs one by one on the thread pool and reports
 * through each job's State and Status. CancelCommand stops a run through the shared _cancel
 * source. Dpi, AutoOrient and OutputFolder read and write the AppSettings object directly, and the
 * commands are re-queried through CommandManager whenever the list or the converting state
 * changes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Win32;
using Scany.Imaging;
using Scany.Models;

namespace Scany;

/// <summary>The PDF to images panel: PDF files turned into A4 PNG pages. UI thread only.</summary>
public sealed class PdfToolViewModel : INotifyPropertyChanged
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Called with the message, an action label and the action to run; ConvertAsync passes "Open
    /// folder" and a callback that opens the output folder.
    /// </summary>
    private readonly Action<string, string?, Action?> _showToast;
    private bool _isConverting;
    /// <summary>
    /// The running conversion's source, null when nothing runs; ConvertAsync sets it and clears it,
    /// and CancelCommand cancels through it.
    /// </summary>
    private CancellationTokenSource? _cancel;

    public PdfToolViewModel(AppSettings settings, Action<string, string?, Action?> showToast)
    {
        _settings = settings;
        _showToast = showToast;
        // Convert can run only when no run is going, an output folder is set and at least one job
        // is checked.
        ConvertCommand = new RelayCommand(async () => await ConvertAsync(),
            () => !IsConverting && !string.IsNullOrWhiteSpace(OutputFolder) && Jobs.Any(j => j.IsSelected));
        CancelCommand = new RelayCommand(() => _cancel?.Cancel(), () => IsConverting);
        BrowseCommand = new RelayCommand(Browse, () => !IsConverting);
    }

    public ObservableCollection<PdfJob> Jobs { get; } = [];
    public IReadOnlyList<int> Resolutions { get; } = [150, 200, 300, 600];

    // Kept in the settings, which MainViewModel saves on close.
    public int Dpi { get => _settings.PdfToolDpi; set { _settings.PdfToolDpi = value; OnPropertyChanged(); } }
    public bool AutoOrient { get => _settings.PdfToolAutoOrient; set { _settings.PdfToolAutoOrient = value; OnPropertyChanged(); } }
    public string? OutputFolder { get => _settings.PdfToolOutputFolder; set { _settings.PdfToolOutputFolder = value; OnPropertyChanged(); } }

    public bool IsConverting { get => _isConverting; private set { _isConverting = value; OnPropertyChanged(); } }

    public ICommand ConvertCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand BrowseCommand { get; }

    /// <summary>
    /// PDF files, and every PDF inside folders (subfolders too), join the list checked and
    /// queued. Paths already listed and other files are skipped; nothing joins while converting.
    /// </summary>
    public void AddPaths(IEnumerable<string> paths)
    {
        if (IsConverting) return;
        var options = new EnumerationOptions { RecurseSubdirectories = true };
        foreach (var path in paths)
        {
            // A path that is not an existing folder is taken as a single file, and the extension
            // filter below then decides whether it joins.
            var files = Directory.Exists(path) ? Directory.EnumerateFiles(path, "*", options) : [path];
            foreach (var file in files.Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)))
            {
                // The full path is the key for duplicates, so a file given once as a relative and
                // once as an absolute path is listed once; case is ignored.
                var full = Path.GetFullPath(file);
                if (Jobs.Any(j => string.Equals(j.Path, full, StringComparison.OrdinalIgnoreCase))) continue;
                var job = new PdfJob(full);
                Jobs.Add(job);
                // Not awaited, so the list fills at once; each count lands in Status later, or the
                // job is marked Failed.
                _ = ReadPageCountAsync(job);
            }
        }
        // Changes to Jobs raise no CanExecuteChanged, so Convert is re-queried here, e.g. to
        // enable it once the first PDF arrives.
        CommandManager.InvalidateRequerySuggested();
    }

    private static async Task ReadPageCountAsync(PdfJob job)
    {
        try
        {
            // For example, a count of 1 gives "1 page" and 12 gives "12 pages".
            job.Status = PagesText(await PdfRenderer.GetPageCountAsync(job.Path));
        }
        catch (Exception ex)
        {
            // A job marked Failed here is set back to Queued by ConvertAsync if it is still
            // checked, and is tried again.
            job.State = PdfJobState.Failed;
            job.Status = ex.Message;
        }
    }

    private static string PagesText(int count) => count == 1 ? "1 page" : $"{count} pages";

    private void Browse()
    {
        var dialog = new OpenFolderDialog { Title = "Choose where the images go" };
        if (Directory.Exists(OutputFolder)) dialog.InitialDirectory = OutputFolder;
        if (dialog.ShowDialog() == true) OutputFolder = dialog.FolderName;
    }

    /// <summary>
    /// The checked jobs, in list order and one at a time, each into a folder of its own name
    /// inside the output folder.
    /// </summary>
    private async Task ConvertAsync()
    {
        // A snapshot, so unchecking a row during the run does not drop it from the run.
        var jobs = Jobs.Where(j => j.IsSelected).ToList();
        // All of them wait their turn, so after a cancel the ones not reached read Queued again.
        foreach (var job in jobs) job.State = PdfJobState.Queued;
        // Settings are read once before the first await, so edits in the panel during a run do not
        // change it. CanExecute has already made sure the folder is set.
        string folder = OutputFolder!;
        int dpi = Dpi;
        bool autoOrient = AutoOrient;
        // The using disposes the source when the method ends, after the finally block has already
        // cleared _cancel.
        using var cancel = _cancel = new CancellationTokenSource();
        int converted = 0, failed = 0;
        IsConverting = true;
        try
        {
            foreach (var job in jobs)
            {
                // A cancel between jobs stops before the next job starts.
                if (cancel.IsCancellationRequested) break;
                job.State = PdfJobState.Converting;
                job.Status = "Starting…";
                // Progress created on the UI thread posts its callback back there, so Status can
                // be set from the worker's reports.
                var progress = new Progress<(int Page, int Total)>(p => job.Status = $"page {p.Page} of {p.Total}");
                // For example, report.pdf with output folder out goes into out\report.
                string outDir = Path.Combine(folder, Path.GetFileNameWithoutExtension(job.Path));
                try
                {
                    // On the thread pool, as App.RunPdfToPng does, so the UI stays free.
                    int pages = await Task.Run(() => PdfRenderer.ConvertToPngAsync(job.Path, outDir, dpi, autoOrient, progress, cancel.Token));
                    job.State = PdfJobState.Done;
                    job.Status = "Done, " + PagesText(pages);
                    converted++;
                }
                catch (OperationCanceledException)
                {
                    // A cancelled job counts as neither converted nor failed.
                    job.State = PdfJobState.Queued;
                    job.Status = "Cancelled";
                }
                catch (Exception ex)
                {
                    job.State = PdfJobState.Failed;
                    job.Status = ex.Message;
                    failed++;
                }
            }
        }
        finally
        {
            _cancel = null;
            IsConverting = false;
            CommandManager.InvalidateRequerySuggested();
        }

        // For example, 1 and 0 give "1 PDF converted"; 3 and 2 give "3 PDFs converted, 2 failed".
        // The toast also shows after a cancel.
        string text = $"{converted} PDF{(converted == 1 ? "" : "s")} converted" + (failed > 0 ? $", {failed} failed" : "");
        _showToast(text, "Open folder", () => OpenFolder(folder));
    }

    private static void OpenFolder(string folder)
    {
        // The quotes keep a folder with spaces as one argument; if Explorer fails to start,
        // nothing is shown.
        try { System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\""); }
        catch { }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
