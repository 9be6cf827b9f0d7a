namespace Scany.Scanning;

/// <summary>A scanner as WIA lists it.</summary>
public sealed record ScannerInfo(string Id, string Name);

/// <summary>The paper sources and resolutions a scanner offers.</summary>
public sealed record ScannerCapabilities(IReadOnlyList<PaperSource> Sources, IReadOnlyList<int> Resolutions);

/// <summary>What to scan: the device, where the paper comes from, and how to scan it.</summary>
public sealed record ScanSettings(string DeviceId, PaperSource Source, ColorMode Mode, int Dpi, ScanArea Area,
    int Brightness, int Contrast, int Saturation);

/// <summary>A scan failure with a message fit to show the user.</summary>
public sealed class ScanException : Exception
{
    public ScanException(string message) : base(message) { }

    public ScanException(string message, Exception inner) : base(message, inner) { }
}
