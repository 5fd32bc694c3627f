using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace TeleprompterApp.Services;

/// <summary>
/// System-wide hotkeys for the UI thread. It is created before the window has a handle, so the
/// hotkeys are registered for the thread (window handle zero) and WM_HOTKEY is picked out of the
/// thread's message loop.
/// </summary>
public class HotkeyManager : IDisposable
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private const int WM_HOTKEY = 0x0312;

    private readonly Dictionary<int, string> _names = new();
    private int _nextId = 1;

    /// <summary>Raised on the UI thread with the name the hotkey was registered under.</summary>
    public event EventHandler<string>? HotkeyPressed;

    public HotkeyManager()
    {
        ComponentDispatcher.ThreadFilterMessage += OnThreadFilterMessage;
    }

    /// <summary>Throws when Windows refuses the hotkey, for example when another app holds it.</summary>
    public void RegisterHotkey(ModifierKeys modifiers, Key key, string name)
    {
        int id = _nextId++;
        // WPF's ModifierKeys values are the same as RegisterHotKey's MOD_ flags.
        if (!RegisterHotKey(IntPtr.Zero, id, (uint)modifiers, (uint)KeyInterop.VirtualKeyFromKey(key)))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        _names[id] = name;
    }

    private void OnThreadFilterMessage(ref MSG msg, ref bool handled)
    {
        if (msg.message == WM_HOTKEY && _names.TryGetValue((int)msg.wParam, out var name))
        {
            HotkeyPressed?.Invoke(this, name);
            handled = true;
        }
    }

    public void Dispose()
    {
        foreach (var id in _names.Keys)
            UnregisterHotKey(IntPtr.Zero, id);
        _names.Clear();
        ComponentDispatcher.ThreadFilterMessage -= OnThreadFilterMessage;
    }
}
