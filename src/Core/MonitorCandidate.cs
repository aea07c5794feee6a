using System.Drawing;

namespace TrayApp.Core;

/// <summary>
/// A connected display as reported by <c>EnumDisplayMonitors</c> (via
/// <c>Screen.AllScreens</c>).
///
/// <para><paramref name="DeviceId"/> (the GDI device name, e.g. <c>\\.\DISPLAY1</c>) is the
/// stable identity used by the capture layer's
/// <see cref="CaptureTargetType.WholeMonitor"/> path -- it matches the <c>DeviceName</c> that
/// <c>ScreenCapture.MonitorForScreen</c> resolves ahead of time. <paramref name="IsPrimary"/>
/// identifies the primary display per <c>MONITORINFOF_PRIMARY</c>.</para>
/// </summary>
public sealed record MonitorCandidate(
    string DeviceId,
    string AdapterDeviceName,
    string DisplayName,
    bool IsPrimary,
    Rectangle Bounds);
