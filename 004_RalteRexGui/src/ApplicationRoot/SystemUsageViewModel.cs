using System;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Common.Helpers;
using RalteRex.Gui.Services;

namespace RalteRex.Gui.ApplicationRoot;

/// <summary>
/// Backing data for the programme-wide CPU / memory usage widget. Kept outside
/// the view so the bar-and-value bindings are testable and the widget XAML stays
/// free of sample-rate plumbing.
/// </summary>
internal sealed partial class SystemUsageViewModel : ObservableObject
{
    /// <summary>
    /// Shared threshold for every "high" flag: a figure of exactly 90.0 already counts as high.
    /// </summary>
    private const double HighPercent = 90.0;

    [ObservableProperty]
    public partial double CpuPercent { get; set; }

    [ObservableProperty]
    public partial string CpuValue { get; set; } = "-";

    [ObservableProperty]
    public partial string CpuDetail { get; set; } = string.Empty;

    [ObservableProperty]
    public partial double MemoryPercent { get; set; }

    [ObservableProperty]
    public partial string MemoryValue { get; set; } = "-";

    [ObservableProperty]
    public partial string MemoryDetail { get; set; } = string.Empty;

    [ObservableProperty]
    public partial double CommitPercent { get; set; }

    [ObservableProperty]
    public partial string CommitValue { get; set; } = "-";

    [ObservableProperty]
    public partial string CommitDetail { get; set; } = string.Empty;

    /// <summary>
    /// Running cameras and their detection models, refreshed alongside usage.
    /// Changes less often than usage, but one sample tick is cheap.
    /// </summary>
    [ObservableProperty]
    public partial string CamerasSummary { get; set; } = "Cameras: -";

    [ObservableProperty]
    public partial string DetectionSummary { get; set; } = "Detection layers: -";

    private readonly CameraRepository _cameraRepository;

    // Disk space for the volume the programme runs from, sampled with usage even
    // though it barely moves. Recording marks and snapshots fill the disk with no
    // other visible signal until the write fails.
    [ObservableProperty]
    public partial double DiskUsedPercent { get; set; }

    [ObservableProperty]
    public partial string DiskValue { get; set; } = "-";

    [ObservableProperty]
    public partial string DiskDetail { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsDiskHigh { get; set; }

    [ObservableProperty]
    public partial bool IsCpuHigh { get; set; }

    [ObservableProperty]
    public partial bool IsCommitHigh { get; set; }

    public SystemUsageViewModel(CameraRepository cameraRepository)
    {
        _cameraRepository = cameraRepository;
    }

    public void Refresh()
    {
        var cpu = CpuMonitor.Sample();
        // Until the monitor has a CPU reading, the bar sits at zero and the high flag stays off
        // rather than showing a false spike.
        CpuPercent = cpu.HasCpu ? cpu.ProcessCpuPercent : 0;
        CpuValue = cpu.HasCpu ? $"{cpu.ProcessCpuPercent:0.0}%" : "measuring…";
        IsCpuHigh = cpu.HasCpu && cpu.ProcessCpuPercent >= HighPercent;
        // Clock speed is shown only when a maximum is known; otherwise the detail falls back to
        // the thread count alone.
        CpuDetail = cpu.MaxMhz > 0
            ? $"{FormatGhz(cpu.CurrentMhz)} of {FormatGhz(cpu.MaxMhz)} · {cpu.CoreCount} threads"
            : $"{cpu.CoreCount} threads";

        var mem = MemoryMonitor.Latest;
        MemoryValue = MemoryMonitor.Format(mem.PrivateBytes);
        MemoryDetail = MemoryMonitor.Format(mem.NativeBytes) + " native · " +
                       MemoryMonitor.Format(mem.ManagedBytes) + " .NET heap";

        // System commit limit is virtual address space, not physical RAM, so this
        // bar reads modest even for a busy programme. The private-bytes bar is the
        // scale that matches the familiar Task Manager memory figure.
        MemoryPercent = mem.SystemCommitLimitBytes > 0
            ? 100.0 * mem.PrivateBytes / mem.SystemCommitLimitBytes
            : 0;
        // Commit percent is taken directly from the monitor, while MemoryPercent above is computed
        // here against the same limit.
        CommitPercent = mem.SystemCommitPercent;
        CommitValue = $"{mem.SystemCommitPercent:0.0}%";
        IsCommitHigh = mem.SystemCommitPercent >= HighPercent;
        CommitDetail = MemoryMonitor.Format(mem.SystemCommitUsedBytes) + " of " +
                       MemoryMonitor.Format(mem.SystemCommitLimitBytes);

        // Disk and pipeline figures refresh on the same tick as usage, after CPU and memory.
        RefreshDisk();
        RefreshPipeline();
    }

    /// <summary>
    /// Cameras and detection layers, resolved through the same
    /// <see cref="DetectionOverview"/> the detection callout tab uses, so the
    /// widget and the tab never disagree about a model, a tier, or liveness.
    /// </summary>
    private void RefreshPipeline()
    {
        var cameras = DetectionOverview.Build(_cameraRepository.ActiveCameras);
        var running = cameras.Count(c => c.State == "Started");
        // Labels are inverted against the values: "running" shows the total built from
        // ActiveCameras, while "live" shows only those whose State equals "Started".
        CamerasSummary = $"Cameras: {cameras.Count} running, {running} live";

        var layers = cameras.SelectMany(c => c.Layers).ToList();
        // Counts distinct model values across all cameras, so two cameras running the same model
        // add two layers but one model.
        var distinct = layers.Select(l => l.Model).Distinct().Count();
        DetectionSummary = layers.Count == 0
            ? "Detection layers: none"
            : $"Detection layers: {layers.Count} ({distinct} model{(distinct == 1 ? "" : "s")})";
    }

    private void RefreshDisk()
    {
        try
        {
            // The volume the programme runs from, since that is what its output
            // writes compete for.
            var root = Path.GetPathRoot(EnvHelper.GetRootPath());
            var drive = new DriveInfo(root);
            var total = drive.TotalSize;
            var free = drive.AvailableFreeSpace;
            // Uses available free space, which can be below the drive's raw free space under
            // quotas. Example: 500 GB total with 50 GB free gives 90%, which trips the disk flag.
            DiskUsedPercent = total > 0 ? 100.0 * (total - free) / total : 0;
            DiskValue = $"{FormatDisk(free)} free";
            // Trims the trailing backslash so a root such as "C:\" reads as "C:".
            DiskDetail = $"{drive.Name.TrimEnd('\\')} · {DiskUsedPercent:0}% of {FormatDisk(total)} used";
            IsDiskHigh = DiskUsedPercent >= HighPercent;
        }
        catch (Exception)
        {
            // Drive gone or inaccessible: blank the segment rather than report a
            // stale figure.
            DiskValue = "-";
            // The other disk values stay at their last settings, but zeroing the percent and flag
            // keeps a vanished drive from staying flagged.
            DiskDetail = "unavailable";
            DiskUsedPercent = 0;
            IsDiskHigh = false;
        }
    }

    /// <summary>
    /// Binary units: 1 TB here is 2^40 bytes and 1 GB is 2^30, so 1_500_000_000_000 bytes shows as
    /// 1.36 TB.
    /// </summary>
    private static string FormatDisk(long bytes) => bytes >= 1_099_511_627_776.0
        ? $"{bytes / 1_099_511_627_776.0:0.00} TB"
        : $"{bytes / 1_073_741_824.0:0.0} GB";

    /// <summary>
    /// Below 1000 MHz the value stays in MHz; 2450 shows as 2.45 GHz.
    /// </summary>
    private static string FormatGhz(int mhz) => mhz >= 1000
        ? $"{mhz / 1000.0:0.00} GHz"
        : $"{mhz} MHz";
}
