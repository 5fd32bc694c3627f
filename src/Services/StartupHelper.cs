using Microsoft.Win32;
using System.Diagnostics;

namespace TeleprompterApp.Services;

public static class StartupHelper
{
    private const string AppName = "Teleprompter";
    // HKCU is per-user and needs no elevation, so this works for every install scope
    // (per-user installs can't write HKLM).
    private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public static void AddToStartup()
    {
        try
        {
            var exePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath)) return;

            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, true)
                         ?? Registry.CurrentUser.CreateSubKey(RegistryPath);
            // This stores the path of the running exe. If the exe moves, the Run entry keeps
            // pointing at the old path until it is added again.
            key?.SetValue(AppName, exePath);
        }
        catch (Exception) { }
    }

    public static void RemoveFromStartup()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, true);
            key?.DeleteValue(AppName, false);   // false: don't throw if the value is already gone
        }
        catch (Exception) { }
    }

    public static bool IsInStartup()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
            // This only checks that the value exists, not that it points at the current exe.
            return key?.GetValue(AppName) != null;
        }
        catch (Exception) { return false; }
    }
}
