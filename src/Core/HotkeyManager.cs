using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace TrayApp.Core;

/// <summary>
/// Owns the process's single global-hotkey registration (RegisterHotKey/WM_HOTKEY). Hotkey changes
/// call Unregister() then Register() again on the same hwnd/id - RegisterHotKey fails outright if
/// the combination is already taken by another app, so callers should handle a false return and
/// fall back to the previous value rather than assuming.
/// </summary>
public sealed class HotkeyManager : IDisposable
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// WM_HOTKEY carries this id in wParam, and WndProc only reacts to this one.
    /// </summary>
    private const int HotkeyId = 0xFEA7;
    /// <summary>
    /// A throwaway id used only by <see cref="Register"/> to probe whether a combination is
    /// *available at all* before disturbing the existing registration - see the comment there.
    /// </summary>
    private const int ProbeHotkeyId = 0xFEA8;
    private const uint ModAlt = 0x0001;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    /// <summary>
    /// MOD_NOREPEAT stops auto-repeat from firing repeated presses while the key is held.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;

    private readonly HwndSource _hwndSource;
    private bool _registered;

    /// <summary>
    /// The single live instance for the process, set by <c>App.OnStartup</c>.
    /// <see cref="MainWindow"/> registers its global hotkey against this instance's window handle
    /// rather than constructing its own <see cref="HotkeyManager"/> - so the same handle that
    /// created the <see cref="HwndSource"/> is the one that later calls RegisterHotKey/
    /// UnregisterHotKey/AddHook against, which is what COMException 0x8000FFFF (Catastrophic
    /// failure) previously came from: MainWindow used to construct its own instance on a *second*,
    /// unrelated hwnd from WindowInteropHelper, while App's instance - the one that had exercised a
    /// RegisterHotKey probe against that same bad handle - still existed alongside it.
    /// </summary>
    public static HotkeyManager? Current { get; set; }

    public event Action? HotkeyPressed;

    public HotkeyManager(Window window)
    {
        // EnsureHandle creates the HWND even if the window has never been shown, so a hidden tray
        // window can still receive hotkeys.
        IntPtr hwnd = new WindowInteropHelper(window).EnsureHandle();
        _hwndSource = HwndSource.FromHwnd(hwnd)
            ?? throw new InvalidOperationException("Window must have a valid HWND before registering a hotkey.");
        // The hook stays attached for the instance's lifetime and is removed only in Dispose.
        _hwndSource.AddHook(WndProc);
    }

    /// <summary>
    /// Registers <paramref name="hotkeyText"/> (a WPF <see cref="Key"/> name, e.g. "F9",
    /// optionally prefixed with modifiers like "Ctrl+Shift+F9") as the save hotkey. On failure -
    /// unparseable input, *or* the combination already being taken by another app - the existing
    /// registration is left untouched, so the caller can safely fall back to the previous value
    /// without ending up with no working registration at all.
    /// </summary>
    public bool Register(string hotkeyText)
    {
        if (!TryParse(hotkeyText, out uint modifiers, out uint vk))
            return false;

        // Probe the new combination first, *before* disturbing the existing registration - only a
        // confirmed-available combination ever reaches the Unregister() below, eliminating the
        // previously-possible state where neither the old nor the new combination is registered.
        if (!RegisterHotKey(_hwndSource.Handle, ProbeHotkeyId, modifiers | ModNoRepeat, vk))
            return false;
        // The probe registration is released at once, so the combination is free again for the
        // real id just below.
        UnregisterHotKey(_hwndSource.Handle, ProbeHotkeyId);

        // While the old combination stays registered under HotkeyId, re-registering the same
        // combination would fail its probe, so choosing the current hotkey again returns false.
        Unregister();
        // If this final call fails, _registered ends up false and no hotkey is active.
        _registered = RegisterHotKey(_hwndSource.Handle, HotkeyId, modifiers | ModNoRepeat, vk);
        return _registered;
    }

    public void Unregister()
    {
        // Guarded so that repeated Unregister or Dispose calls don't call UnregisterHotKey for an
        // id that isn't held.
        if (!_registered)
            return;
        UnregisterHotKey(_hwndSource.Handle, HotkeyId);
        _registered = false;
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Other WM_HOTKEY ids, including the probe id, are left unhandled.
        if (msg == WM_HOTKEY && wParam.ToInt32() == HotkeyId)
        {
            HotkeyPressed?.Invoke();
            handled = true;
        }
        return IntPtr.Zero;
    }

    private static bool TryParse(string text, out uint modifiers, out uint vk)
    {
        modifiers = 0;
        vk = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // "Ctrl + F9" and "Ctrl++F9" both split into ["Ctrl","F9"], because empty and padded
        // entries are dropped.
        string[] parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            return false;

        // Every token before the last is a modifier word (ctrl/alt/shift); an unrecognized word
        // fails the parse. The final token ("F9", "E", ...) is the key itself.
        for (int i = 0; i < parts.Length - 1; i++)
        {
            switch (parts[i].ToLowerInvariant())
            {
                case "ctrl": modifiers |= ModControl; break;
                case "alt": modifiers |= ModAlt; break;
                case "shift": modifiers |= ModShift; break;
                default: return false;
            }
        }

        // Only the final token is the key, so "F9+Ctrl" fails to parse: "Ctrl" is not a key name.
        // A digit names its key ("1" is Key.D1), not the Key with that numeric value.
        string keyName = parts[^1].Length == 1 && char.IsAsciiDigit(parts[^1][0]) ? "D" + parts[^1] : parts[^1];
        if (!Enum.TryParse<Key>(keyName, ignoreCase: true, out Key key))
            return false;

        // A Key with no virtual-key mapping gives 0, which is rejected.
        vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        return vk != 0;
    }

    public void Dispose()
    {
        // Unregister runs before the hook is removed, so the handle is still hooked when the
        // registration is dropped.
        Unregister();
        _hwndSource.RemoveHook(WndProc);
    }
}
