using System.Diagnostics;

namespace TrayApp.Core;

/// <summary>Snapshot of Featherclip's own resource usage.</summary>
public sealed class SelfUsageSample
{
    public required double CpuPercent { get; init; }
    public required long PrivateBytes { get; init; }
    public required int ThreadCount { get; init; }
    public required int HandleCount { get; init; }
    public required TimeSpan Uptime { get; init; }
}

/// <summary>
/// Samples this process's own CPU/memory/threads/handles on demand. CPU% needs two samples (it's
/// derived from the delta in total processor time over wall-clock time), so the FIRST call reports 0.
/// </summary>
public sealed class SelfUsageSampler
{
    /// <summary>
    /// Uptime is measured from the OS start time of the process, not from when this sampler was
    /// created.
    /// </summary>
    private readonly DateTime _startUtc = Process.GetCurrentProcess().StartTime.ToUniversalTime();
    private TimeSpan? _lastCpuTime;
    private DateTime _lastSampledAt;

    public SelfUsageSample Sample()
    {
        using Process process = Process.GetCurrentProcess();
        process.Refresh();

        DateTime now = DateTime.UtcNow;
        TimeSpan cpuNow = process.TotalProcessorTime;

        double cpuPercent = 0;
        // On the first call there is no previous reading, so CPU stays 0.
        if (_lastCpuTime is { } prev)
        {
            double wallMs = (now - _lastSampledAt).TotalMilliseconds;
            double cpuDeltaMs = (cpuNow - prev).TotalMilliseconds;
            // Two calls in the same clock tick give a zero interval and would otherwise divide by
            // zero.
            if (wallMs > 0)
            {
                // The result is normalised across all cores. For example, 400 ms of CPU in 1000 ms
                // of wall time on 4 cores gives 10%. The clamp keeps clock or timing noise within
                // 0 to 100.
                cpuPercent = Math.Clamp(cpuDeltaMs / wallMs / Environment.ProcessorCount * 100.0, 0, 100);
            }
        }
        _lastCpuTime = cpuNow;
        _lastSampledAt = now;

        return new SelfUsageSample
        {
            CpuPercent = cpuPercent,
            PrivateBytes = process.PrivateMemorySize64,
            ThreadCount = process.Threads.Count,
            HandleCount = process.HandleCount,
            Uptime = now - _startUtc,
        };
    }
}
