using System.IO;
using System.Text.Json;
using TeleprompterApp.Models;

namespace TeleprompterApp.Services;

/// <summary>
/// Persists the script library (scripts.json) in %APPDATA%\Teleprompter.
/// </summary>
public static class ScriptStore
{
    private static readonly object _lock = new();

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Teleprompter", "scripts.json");

    public static ScriptLibrary Load()
    {
        // The lock serializes Load and Save within this process only.
        lock (_lock)
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                var lib = JsonSerializer.Deserialize<ScriptLibrary>(json);
                if (lib != null)
                {
                    // Files lacking these lists deserialize them as null, so they are replaced
                    // with empty lists.
                    lib.Collections ??= new List<ScriptCollection>();
                    lib.Scripts ??= new List<ScriptItem>();
                    return lib;
                }
            }
        }
        // A missing file yields an empty library. An unreadable one throws, so the caller does not
        // save an empty library over it.
        return new ScriptLibrary();
    }

    public static void Save(ScriptLibrary library)
    {
        // A failure throws, so the caller can tell the user the scripts were not saved.
        lock (_lock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(library,
                new JsonSerializerOptions { WriteIndented = true });
            var temp = FilePath + ".tmp";
            // The data is written to a temp file and then moved over the target, so a crash
            // mid-write leaves the previous file intact.
            File.WriteAllText(temp, json);
            File.Move(temp, FilePath, true);
        }
    }
}
