using System;

namespace TrayApp.Core;

/// <summary>
/// A capturable top-level window as reported by <c>EnumWindows</c>.
///
/// <paramref name="Hwnd"/> is the value to compare against
/// <see cref="global::System.Windows.Interop.HwndSource.Handle"/> to exclude the Featherclip
/// editor's own window from the list.
/// </summary>
public sealed record WindowCandidate(
    IntPtr Hwnd,
    string Title,
    string ProcessName);
