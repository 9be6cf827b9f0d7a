/*
 * Holds user preferences for scanning, saving and the PDF tool, stored as indented JSON in
 * settings.json inside a Scany folder under the roaming application data path. Load returns
 * defaults when the file is missing, unreadable or deserializes to null, while Save creates the
 * folder and overwrites the file, ignoring any failure.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Scany;

public sealed class AppSettings
{
    public string? ScannerId { get; set; }
    public string PaperSource { get; set; } = "Glass";
    public string ColorMode { get; set; } = "Color";
    public int Dpi { get; set; } = 300;
    public string ScanArea { get; set; } = "Entire";
    public int PdfQuality { get; set; } = 85;
    public bool OpenAfterSave { get; set; }
    public string? LastSaveFolder { get; set; }

    /// <summary>Последняя выбранная папка для инструмента PDF.</summary>
    public string? PdfToolOutputFolder { get; set; }

    /// <summary>Параметры инструмента PDF, запомненные между сеансами: разрешение растеризации,
    /// автоповорот страниц и автоматическая прозрачность фона штампов.</summary>
    public int PdfToolDpi { get; set; } = 300;
    public bool PdfToolAutoOrient { get; set; } = true;
    public bool StampsAutoTransparent { get; set; } = true;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Scany", "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // Properties missing from the JSON keep their initializer values, so an older file
                // without PdfToolDpi still loads with 300.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
            }
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // The folder must exist before the first write, or WriteAllText would throw and the
            // catch would drop the save.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
