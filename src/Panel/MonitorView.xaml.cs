using System.Windows.Controls;
using System.Windows.Threading;
using TrayApp.Core;

namespace TrayApp.Panel;

/// <summary>Featherclip's own resource usage, sampled once a second while the tab is shown.</summary>
public partial class MonitorView : UserControl
{
    private readonly SelfUsageSampler _sampler = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public MonitorView()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => ShowSample();
    }

    /// <summary>The panel calls this on every open and tab switch; a running timer is left alone.</summary>
    public void StartMonitoring()
    {
        if (!_timer.IsEnabled)
            _timer.Start();
    }

    public void StopMonitoring() => _timer.Stop();

    private void ShowSample()
    {
        SelfUsageSample sample = _sampler.Sample();
        CpuText.Text = $"{sample.CpuPercent:0.0} %";
        MemoryText.Text = $"{sample.PrivateBytes / (1024 * 1024)} MB";
        ThreadsText.Text = sample.ThreadCount.ToString();
        HandlesText.Text = sample.HandleCount.ToString();
        UptimeText.Text = $"{(int)sample.Uptime.TotalHours}:{sample.Uptime:mm\\:ss}";
    }
}
