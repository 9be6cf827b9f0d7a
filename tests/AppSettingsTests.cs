/*
 * Checks that AppSettings comes back with the same values after Save, and falls back to defaults
 * when the file is missing, cut short or holds JSON null. Around every test the constructor points
 * XDG_CONFIG_HOME at a fresh temporary folder, and Dispose restores the old value and deletes that
 * folder.
 */
using Scany;
using Xunit;

namespace Scany.Tests;

// One class, so the tests that point ApplicationData elsewhere never run side by side.
public sealed class AppSettingsTests : IDisposable
{
    /// <summary>
    /// Kept so that Dispose can put it back; a null value removes the variable again.
    /// </summary>
    private readonly string? _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _configHome = Directory.CreateTempSubdirectory("scany-tests-").FullName;

    // On Linux, ApplicationData is XDG_CONFIG_HOME, so no real settings are touched.
    public AppSettingsTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
        Directory.Delete(_configHome, true);
    }

    [Fact]
    public void OptionsAreRememberedBetweenSessions()
    {
        // Every value set here differs from its default, so the asserts tell a loaded value from a
        // fallback.
        new AppSettings { Dpi = 600, ColorMode = "Grayscale", PdfToolOutputFolder = "/scans/out", PdfToolAutoOrient = false }.Save();

        var loaded = AppSettings.Load();

        Assert.Equal(600, loaded.Dpi);
        Assert.Equal("Grayscale", loaded.ColorMode);
        Assert.Equal("/scans/out", loaded.PdfToolOutputFolder);
        Assert.False(loaded.PdfToolAutoOrient);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"Dpi\": ")]
    [InlineData("null")]
    public void MissingMalformedOrNullFileGivesDefaults(string? content)
    {
        if (content is not null)
        {
            var folder = Path.Combine(_configHome, "Scany");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "settings.json"), content);
        }

        var loaded = AppSettings.Load();

        // The defaults: 300 dpi, Color, no output folder and auto-orient on.
        Assert.Equal(300, loaded.Dpi);
        Assert.Equal("Color", loaded.ColorMode);
        Assert.Null(loaded.PdfToolOutputFolder);
        Assert.True(loaded.PdfToolAutoOrient);
    }
}
