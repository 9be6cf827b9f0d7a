namespace Scany.Models;

/// <summary>
/// State of one PDF being converted.
/// </summary>
public enum PdfJobState { Queued, Converting, Done, Failed }
