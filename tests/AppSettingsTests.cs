/*
 * Checks that AppSettings.Load returns what Save wrote, swaps out-of-range values for defaults,
 * and falls back to defaults when the file cannot be read, each test in its own temporary folder.
 */
using TeleprompterApp.Models;
using Xunit;

namespace TeleprompterApp.Tests;

public class AppSettingsTests : AppDataFolder
{
    private string SettingsFile => Path.Combine(AppFolder, "settings.json");

    [Fact]
    public void LoadGivesBackWhatSaveWrote()
    {
        // Save writes into the temporary app folder set up by AppDataFolder.
        new AppSettings
        {
            WindowLeft = 12, WindowTop = 34, WindowWidth = 640, WindowHeight = 360,
            TextColor = new ColorModel { R = 1, G = 2, B = 3 },
            BackgroundColor = new ColorModel { R = 4, G = 5, B = 6 },
            LastText = "Hello",
            RecordingApplications = new List<string> { "OBS64.exe", "Loom.exe" },
        }.Save();

        var loaded = AppSettings.Load();

        Assert.Equal((12d, 34d, 640d, 360d), (loaded.WindowLeft, loaded.WindowTop, loaded.WindowWidth, loaded.WindowHeight));
        Assert.Equal((1, 2, 3), (loaded.TextColor.R, loaded.TextColor.G, loaded.TextColor.B));
        Assert.Equal((4, 5, 6), (loaded.BackgroundColor.R, loaded.BackgroundColor.G, loaded.BackgroundColor.B));
        Assert.Equal("Hello", loaded.LastText);
        // Recorder names are written in mixed case and expected back in lower case.
        Assert.Equal(new[] { "obs64.exe", "loom.exe" }, loaded.RecordingApplications);
    }

    [Fact]
    public void OutOfRangeValuesComeBackAsDefaults()
    {
        // Each value is outside what Load accepts; the asserts expect the width and height both
        // back as 800 by 400.
        new AppSettings { FontSize = 250, ScrollSpeed = 0.1, BackgroundOpacity = 1.5, WindowWidth = 50, WindowHeight = 300 }.Save();

        var loaded = AppSettings.Load();

        Assert.Equal(36, loaded.FontSize);
        Assert.Equal(2.0, loaded.ScrollSpeed);
        Assert.Equal(0.7, loaded.BackgroundOpacity);
        Assert.Equal((800d, 400d), (loaded.WindowWidth, loaded.WindowHeight));
    }

    [Theory]
    [InlineData("{ \"FontSize\": ")]
    [InlineData("null")]
    public void UnreadableFileGivesTheDefaults(string content)
    {
        Directory.CreateDirectory(AppFolder);
        File.WriteAllText(SettingsFile, content);

        var loaded = AppSettings.Load();

        Assert.Equal(36, loaded.FontSize);
        Assert.Equal(800, loaded.WindowWidth);
        Assert.Contains("obs64.exe", loaded.RecordingApplications);
    }
}
