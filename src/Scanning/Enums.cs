namespace Scany.Scanning;

/// <summary>Physical area to scan.</summary>
public enum ScanArea { Entire, A4, A5, Letter, Legal }

/// <summary>Color mode of a scan.</summary>
public enum ColorMode { Color, Grayscale, BlackWhite }

/// <summary>Paper source of a scan.</summary>
public enum PaperSource { Glass, Feeder, Duplex }
