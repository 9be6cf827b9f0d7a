using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Scany.Models;

/// <summary>One PDF in the PDF tool's list.</summary>
public sealed class PdfJob : INotifyPropertyChanged
{
    private PdfJobState _state = PdfJobState.Queued;
    private bool _isSelected = true;
    private string _status = "";

    public PdfJob(string path) => Path = path;

    public string Path { get; }
    public string FileName => System.IO.Path.GetFileName(Path);
    public PdfJobState State { get => _state; set { _state = value; OnPropertyChanged(); } }
    public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(); } }

    /// <summary>The row's status line: its page count, the page being converted, or the error.</summary>
    public string Status { get => _status; set { _status = value; OnPropertyChanged(); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
}
