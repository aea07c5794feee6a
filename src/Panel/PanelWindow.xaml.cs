/*
 * Hosts a fixed-minimum-size panel window with five tabbed views, custom edge resizing, and
 * animated show and hide. After the window handle exists, a message hook answers Windows hit-test
 * queries so that a thin band along each edge and corner acts as a resize border. The panel opens
 * either with a slide and fade or by unfolding a clip rectangle from a start rect. It closes with
 * the reverse slide and fade, whether from the close button, focus loss or outside callers. Tab
 * switches cross-fade the views, and the monitor view's polling runs only while its tab is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TrayApp.Panel;

public partial class PanelWindow : Window
{
    private const double FinalWidth = 720;
    private const double FinalHeight = 420;

    private const int WM_NCHITTEST = 0x0084;
    private const double ResizeBorderThickness = 6;

    public PanelWindow()
    {
        InitializeComponent();
        ClippingTabButton.IsChecked = true;
        // The minimum size equals the open size, so the user can enlarge the panel through the
        // resize border but never shrink it below 720 by 420.
        MinWidth = FinalWidth;
        MinHeight = FinalHeight;

        // A clip chosen in the clips view is loaded into the edit view before the edit tab button
        // is checked.
        ClipsViewControl.EditRequested += path =>
        {
            EditViewControl.ShowClipForEdit(path);
            EditTabButton.IsChecked = true;
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The hook needs the window's native handle, which exists only from this override onward.
        if (PresentationSource.FromVisual(this) is HwndSource source)
            source.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_NCHITTEST) return IntPtr.Zero;

        // The message packs screen coordinates as low and high 16-bit words; casting to short
        // keeps negative values, which occur on monitors left of or above the primary one.
        var sx = (short)(lParam.ToInt64() & 0xFFFF);
        var sy = (short)((lParam.ToInt64() >> 16) & 0xFFFF);
        var point = PointFromScreen(new Point(sx, sy));

        var atLeft = point.X <= ResizeBorderThickness;
        var atRight = point.X >= ActualWidth - ResizeBorderThickness;
        var atTop = point.Y <= ResizeBorderThickness;
        var atBottom = point.Y >= ActualHeight - ResizeBorderThickness;

        // Corners are matched before single edges, so a point near both top and left yields the
        // corner code. For example, (3, 200) in a 720-by-420 window sets only atLeft and gives
        // HTLEFT.
        int? hit = (atTop, atBottom, atLeft, atRight) switch
        {
            (true, _, true, _) => 0x0D, // HTTOPLEFT
            (true, _, _, true) => 0x0E, // HTTOPRIGHT
            (_, true, true, _) => 0x10, // HTBOTTOMLEFT
            (_, true, _, true) => 0x11, // HTBOTTOMRIGHT
            (true, _, _, _) => 0x0C,    // HTTOP
            (_, true, _, _) => 0x0F,    // HTBOTTOM
            (_, _, true, _) => 0x0A,    // HTLEFT
            (_, _, _, true) => 0x0B,    // HTRIGHT
            _ => null
        };

        // Returning zero without setting handled leaves the message to default processing, so the
        // interior behaves normally.
        if (hit is null) return IntPtr.Zero;

        handled = true;
        return hit.Value;
    }

    public void AnimateOpen()
    {
        WindowState = WindowState.Normal;
        Show();
        Activate();

        // The start values are set before showing, so the first frame already starts at the slid
        // and transparent state.
        OpenTranslate.Y = 16;
        RootBorder.Opacity = 0;

        var slide = new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(160))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140));

        OpenTranslate.BeginAnimation(TranslateTransform.YProperty, slide);
        RootBorder.BeginAnimation(OpacityProperty, fade);

        // Reopening on the monitor tab resumes the polling that closing stopped.
        if (MonitorTabButton.IsChecked == true)
            MonitorViewControl.StartMonitoring();
    }

    public void AnimateOpenFromRect(Rect startRect)
    {
        // Center the unfolded window horizontally on the start rect
        // rather than left-aligning it.
        double centerX = startRect.Left + startRect.Width / 2;
        // For example, a start rect at Left 100 with Width 40 has centerX 120, so Left becomes 120
        // minus 360, or -240.
        Left = centerX - FinalWidth / 2;
        Top = startRect.Top;
        Width = FinalWidth;
        Height = FinalHeight;

        // The close animation holds the border's opacity at 0 and the slide at 16; they are
        // released so the values set here show.
        RootBorder.BeginAnimation(OpacityProperty, null);
        OpenTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        OpenTranslate.Y = 0;
        RootBorder.Opacity = 1;
        ContentHost.Opacity = 0;

        // The clip starts as tall as the start rect and grows to full height, so the panel appears
        // to unfold downward.
        var fromClip = new Rect(0, 0, FinalWidth, startRect.Height);
        var toClip = new Rect(0, 0, FinalWidth, FinalHeight);
        RevealClip.Rect = fromClip;

        WindowState = WindowState.Normal;
        Show();
        Activate();

        var reveal = new RectAnimation(fromClip, toClip, TimeSpan.FromMilliseconds(280))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
        };
        // Removing the clip after the reveal keeps the finished window from being cut off by a
        // held clip rect.
        reveal.Completed += (_, _) => RootBorder.ClearValue(UIElement.ClipProperty);
        RevealClip.BeginAnimation(RectangleGeometry.RectProperty, reveal);

        // The content fades in only from 140 ms, partway through the 280 ms reveal, so it does not
        // show through a narrow clip.
        var contentFade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
        {
            BeginTime = TimeSpan.FromMilliseconds(140)
        };
        ContentHost.BeginAnimation(OpacityProperty, contentFade);
    }

    private void AnimateCloseThenHide()
    {
        MonitorViewControl.StopMonitoring();

        var slide = new DoubleAnimation(0, 16, TimeSpan.FromMilliseconds(130))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
        };
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120));
        // The fade ends at 120 ms, before the 130 ms slide, so the window is hidden as soon as it
        // is invisible.
        fade.Completed += (_, _) => Hide();

        OpenTranslate.BeginAnimation(TranslateTransform.YProperty, slide);
        RootBorder.BeginAnimation(OpacityProperty, fade);
    }

    public void EnterUpdateBlock()
    {
        UpdateBlockView.Populate();
        UpdateBlockHost.Visibility = Visibility.Visible;
    }

    public void ExitUpdateBlock()
    {
        UpdateBlockHost.Visibility = Visibility.Collapsed;
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e) => AnimateCloseThenHide();

    /// <summary>Animated hide, for callers outside this class.</summary>
    public void RequestClose() => AnimateCloseThenHide();

    private void OnTitleBarDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void OnClippingTabChecked(object sender, RoutedEventArgs e) => SwitchToTab(ClippingViewControl);

    private void OnMonitorTabChecked(object sender, RoutedEventArgs e) => SwitchToTab(MonitorViewControl);

    private void OnSettingsTabChecked(object sender, RoutedEventArgs e) => SwitchToTab(SettingsViewControl);

    private void OnClipsTabChecked(object sender, RoutedEventArgs e)
    {
        ClipsViewControl.RefreshAll();
        SwitchToTab(ClipsViewControl);
    }

    private void OnEditTabChecked(object sender, RoutedEventArgs e) => SwitchToTab(EditViewControl);

    private void SwitchToTab(UIElement show)
    {
        // Views already collapsed are left alone; visible ones fade out and collapse only when
        // their fade completes.
        foreach (var view in new UIElement[] { ClippingViewControl, MonitorViewControl, SettingsViewControl, ClipsViewControl, EditViewControl })
        {
            if (view == show)
            {
                view.Visibility = Visibility.Visible;
                view.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(140)));
            }
            else if (view.Visibility == Visibility.Visible)
            {
                var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(140));
                fade.Completed += (_, _) => view.Visibility = Visibility.Collapsed;
                view.BeginAnimation(OpacityProperty, fade);
            }
        }

        // Polling runs only while the monitor view is the shown tab.
        if (show == MonitorViewControl)
            MonitorViewControl.StartMonitoring();
        else
            MonitorViewControl.StopMonitoring();
    }

    protected override void OnDeactivated(EventArgs e)
    {
        base.OnDeactivated(e);
        // Losing focus closes the panel, and the IsVisible check stops a second close animation
        // from starting once it is already hidden.
        if (IsVisible) AnimateCloseThenHide();
    }
}
