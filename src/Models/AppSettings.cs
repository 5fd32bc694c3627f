/*
 * Holds the user's window, text, scrolling and recording-detection preferences and stores them as
 * indented JSON in settings.json under the user's application data folder. Save writes the whole
 * instance to a temporary file and moves it into place. Load reads the file and repairs
 * out-of-range or missing values through ValidateSettings. If the file is absent or any step
 * throws, Load returns a new instance with the property defaults. Both methods hold the same
 * static lock, so saves and loads from different threads of this process never interleave.
 */
using System.IO;
using System.Text.Json;

namespace TeleprompterApp.Models;

public class AppSettings
{
    /// <summary>
    /// Static, so one lock covers every instance and the static Load, matching the single settings
    /// file they share.
    /// </summary>
    private static readonly object _lockObject = new();

    /// <summary>
    /// Initializer values apply to a fresh instance and to any property missing from the JSON;
    /// ValidateSettings falls back to these same numbers.
    /// </summary>
    public double WindowLeft { get; set; } = 100;
    public double WindowTop { get; set; } = 100;
    public double WindowWidth { get; set; } = 800;
    public double WindowHeight { get; set; } = 400;
    
    public string FontFamily { get; set; } = "Arial";
    public int FontSize { get; set; } = 36;
    /// <summary>
    /// Channels are bytes (0–255); white text on a black background is the default.
    /// </summary>
    public ColorModel TextColor { get; set; } = new ColorModel { R = 255, G = 255, B = 255, A = 255 };
    public ColorModel BackgroundColor { get; set; } = new ColorModel { R = 0, G = 0, B = 0, A = 255 };
    public double BackgroundOpacity { get; set; } = 0.7;
    
    public double ScrollSpeed { get; set; } = 2.0;
    public bool HideFromScreenCapture { get; set; } = true;
    public bool AutoHideWhenRecording { get; set; } = false;
    public bool StartWithWindows { get; set; } = false;
    
    /// <summary>
    /// The detection service compares these against running processes after stripping the extension
    /// and ignoring case; ValidateSettings lowercases every entry on load.
    /// </summary>
    public List<string> RecordingApplications { get; set; } = new List<string>
    {
        "obs64.exe", "obs32.exe", "GameBar.exe", "camtasia.exe", "ScreenFlow.exe", "Camtasia.exe"
    };
    
    public string? LastTextFile { get; set; }
    public string? LastText { get; set; }

    /// <summary>
    /// Evaluated on every access, so the folder follows the current user's application data
    /// location.
    /// </summary>
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
        "Teleprompter", "settings.json");

    /// <summary>
    /// Any exception, including one from creating the folder or moving the file, is swallowed, so
    /// the caller gets no signal and the previous settings.json stays as it was.
    /// </summary>
    public void Save()
    {
        try 
        {
            lock (_lockObject)
            {
                // The ?? only satisfies the nullable return; this path always has a directory
                // part.
                var directory = Path.GetDirectoryName(SettingsPath) ?? "";
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                
                var options = new JsonSerializerOptions { WriteIndented = true };
                // Serializes every public property of this instance with default naming, which
                // matches the default naming Load expects when reading.
                var json = JsonSerializer.Serialize(this, options);
                var tempPath = SettingsPath + ".tmp";
                File.WriteAllText(tempPath, json);
                // The settings are written to a temp file first and then moved over the old ones, so a
                // failed write or move leaves the old settings in place.
                File.Move(tempPath, SettingsPath, true);
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Any exception from reading, parsing or validating lands in the catch, and the code then
    /// falls through to the fresh defaults below.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            lock (_lockObject)
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    // A JSON literal null deserializes to null, which is why a fresh instance
                    // stands in.
                    var settings = JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
                    ValidateSettings(settings);
                    return settings;
                }
            }
        }
        catch (Exception) { }
        // Reached when the file does not exist or when anything above threw.
        return new AppSettings();
    }

    /// <summary>
    /// Out-of-range values are reset to the default rather than clamped: a FontSize of 250 becomes
    /// 36, not 200, and a ScrollSpeed of 0.2 becomes 2.0.
    /// </summary>
    private static void ValidateSettings(AppSettings settings)
    {
        // Validate and clamp values to reasonable ranges
        if (settings.FontSize < 8 || settings.FontSize > 200)
            settings.FontSize = 36;
            
        if (settings.ScrollSpeed < 0.5 || settings.ScrollSpeed > 10.0)
            settings.ScrollSpeed = 2.0;
            
        if (settings.BackgroundOpacity < 0.1 || settings.BackgroundOpacity > 1.0)
            settings.BackgroundOpacity = 0.7;
            
        // Both sizes are reset together: width 50 with height 600 gives 800 × 400. Position is not
        // checked.
        if (settings.WindowWidth < 100 || settings.WindowHeight < 100)
        {
            settings.WindowWidth = 800;
            settings.WindowHeight = 400;
        }
        
        // Ensure colors are not null
        settings.TextColor ??= new ColorModel { R = 255, G = 255, B = 255, A = 255 };
        settings.BackgroundColor ??= new ColorModel { R = 0, G = 0, B = 0, A = 255 };
        
        // Ensure recording applications list is initialized
        settings.RecordingApplications ??= new List<string>
        {
            "obs64.exe", "obs32.exe", "GameBar.exe", "camtasia.exe", "Camtasia.exe"
        };
        
        // Clean up recording application names
        for (int i = 0; i < settings.RecordingApplications.Count; i++)
        {
            // Mutates the list in place, so the lowercase names are what a later Save writes back.
            settings.RecordingApplications[i] = settings.RecordingApplications[i].ToLowerInvariant();
        }
        
        // Ensure strings are not null
        settings.FontFamily ??= "Arial";
        // LastText becomes empty when null, while LastTextFile is left null.
        settings.LastText ??= string.Empty;
    }

    /// <summary>
    /// Reads and validates the whole file on every call; no cached instance is used.
    /// </summary>
    public static string? GetLastTextFile()
    {
        return Load().LastTextFile;
    }
}

/// <summary>
/// A color is stored as four bytes. A has a default of 255, so JSON that leaves out alpha yields an
/// opaque color.
/// </summary>
public class ColorModel
{
    public byte R { get; set; }
    public byte G { get; set; }
    public byte B { get; set; }
    public byte A { get; set; } = 255;
}
