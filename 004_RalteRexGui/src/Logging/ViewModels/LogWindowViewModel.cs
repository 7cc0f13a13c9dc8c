using System.Diagnostics;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using RalteRex.Common.Helpers;
using RalteRex.Common.Logging;
using RalteRex.Common.Mvvm;

using NLog;

namespace RalteRex.Gui.Logging.ViewModels;

internal partial class LogWindowViewModel: ViewModelBase
{
    // Filter keystrokes re-scan the window; waiting out a quick burst of typing keeps that to one pass.
    private const int FilterDelayMillis = 250;

    private readonly Stopwatch _rateWindow = Stopwatch.StartNew();
    private long _linesInWindow;

    public LogWindowViewModel(LogRingBuffer buffer, string? cameraName)
    {
        Buffer = buffer;
        CameraName = cameraName;
        Title = cameraName is null ? "Application log" : $"Log - {cameraName}";
    }

    public LogRingBuffer Buffer { get; }

    /// <summary>The camera this window follows, or null for the whole application.</summary>
    public string? CameraName { get; }

    public string Title { get; }

    public bool IsCameraScoped => CameraName is not null;

    // Info, Warning and Error are shown when the window opens; Trace and Debug are opt-in.
    [ObservableProperty]
    private bool _showInfo = true;

    [ObservableProperty]
    private bool _showWarn = true;

    [ObservableProperty]
    private bool _showError = true;

    [ObservableProperty]
    private bool _showTrace;

    [ObservableProperty]
    private bool _showDebug;

    [ObservableProperty]
    private bool _followTail = true;

    [ObservableProperty]
    private bool _isPaused;

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private string _filterText = string.Empty;

    // Any property that decides what the view shows/hides re-applies the filter.
    partial void OnShowTraceChanged(bool value) => RaiseFilterChanged();
    partial void OnShowDebugChanged(bool value) => RaiseFilterChanged();
    partial void OnShowInfoChanged(bool value) => RaiseFilterChanged();
    partial void OnShowWarnChanged(bool value) => RaiseFilterChanged();
    partial void OnShowErrorChanged(bool value) => RaiseFilterChanged();

    // A keystroke per character would re-scan the whole window several times a second while the user is
    // just typing; waiting out a short pause turns that into one pass. ApplyFilterAsync settles the window.
    partial void OnFilterTextChanged(string value)
    {
        // Each keystroke cancels the previous wait, so only the last text in a burst reaches the
        // filter.
        _filterDelay?.Cancel();
        var source = _filterDelay = new();

        // The text is trimmed before comparing, so leading or trailing spaces alone never trigger
        // a rebuild.
        _ = ApplyFilterAsync(value.Trim(), source.Token);
    }

    /// <summary>What the filter has been settled on; until then the view still shows the previous filter.</summary>
    private string _appliedFilter = string.Empty;
    private CancellationTokenSource? _filterDelay;

    private async Task ApplyFilterAsync(string filter, CancellationToken ct)
    {
        try
        {
            await Task.Delay(FilterDelayMillis, ct);
        }
        catch (OperationCanceledException)
        {
            // A superseded wait ends quietly here; the newer call carries on in its place.
            return;
        }

        // A pause that lands back on the filter already shown skips the rebuild; typing "ab" then
        // deleting the "b" before the delay ends costs nothing.
        if (filter == _appliedFilter) return;

        _appliedFilter = filter;
        RaiseFilterChanged();
    }

    [RelayCommand]
    private void ClearFilter() => FilterText = string.Empty;

    /// <summary>
    /// Raised when anything that decides what the view shows has changed, so the view rebuilds its window.
    /// </summary>
    public event EventHandler? FilterChanged;

    private void RaiseFilterChanged() => FilterChanged?.Invoke(this, EventArgs.Empty);

    public bool Accepts(in LogRecord record)
    {
        // A camera window matches the name exactly and case-sensitively; records with no camera
        // never show in one.
        if (CameraName is not null && !string.Equals(record.Camera, CameraName, StringComparison.Ordinal))
            return false;

        // Any level other than the four named ones, Fatal included, follows the Error toggle.
        var show = record.Level switch
        {
            { } level when level == LogLevel.Trace => ShowTrace,
            { } level when level == LogLevel.Debug => ShowDebug,
            { } level when level == LogLevel.Info => ShowInfo,
            { } level when level == LogLevel.Warn => ShowWarn,
            _ => ShowError,
        };
        if (!show) return false;

        // The filter is read once so one check uses a single value even if a settle lands
        // mid-call.
        var filter = _appliedFilter;
        if (filter.Length == 0) return true;

        // The search covers the exception text as well as the message, ignoring case.
        return record.Message.Contains(filter, StringComparison.OrdinalIgnoreCase)
          || (record.Exception?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false);
    }

    /// <summary>
    /// How fast the window is actually changing, reported about once a second in <see cref="Status"/>.
    /// </summary>
    public void ReportPump(int appended, int documentLines)
    {
        _linesInWindow += appended;
        // Lines add up until a full second has passed, so the rate is averaged over at least that
        // long.
        if (_rateWindow.ElapsedMilliseconds < 1000) return;

        // For example, 3,200 lines over 1,280 ms gives 2,500/s.
        var rate = _linesInWindow * 1000d / _rateWindow.ElapsedMilliseconds;
        _linesInWindow = 0;
        _rateWindow.Restart();

        var dropped = Buffer.DroppedCount;
        // Once lines have been dropped, the status says exports fill the gap from the log file and
        // leaves out the kept count.
        Status = dropped > 0
                   ? $"{documentLines:N0} lines shown · {rate:F0}/s · older lines read from the log file"
                   : $"{documentLines:N0} lines shown · {rate:F0}/s · {Buffer.Capacity:N0} kept";
    }

    /// <summary>Set by the view to clear what it shows.</summary>
    public Action? ClearRequested { get; set; }

    [RelayCommand]
    private void Clear() => ClearRequested?.Invoke();

    [RelayCommand]
    private void TogglePause() => IsPaused = !IsPaused;

    /// <summary>Set by the view to return the formatted window.</summary>
    public Func<string>? TextProvider { get; set; }

    [RelayCommand]
    private void OpenLogFolder()
    {
        var startInfo = new ProcessStartInfo(EnvHelper.GetLogsDirectory()) { UseShellExecute = true };

        Process.Start(startInfo);
    }

    /// <summary>Everything the filters allow, in order: the log file first, then the buffer, which is newer than any of it.</summary>
    public List<LogRecord> Snapshot()
    {
        // Sized for the whole buffer so filling it never has to grow the list.
        var lines = new List<LogRecord>(Buffer.Capacity);
        Buffer.ReadAll(lines, r => Accepts(in r));

        // Only when the buffer has dropped lines is the file read, and only for lines older than
        // the buffer's oldest, so the two parts never overlap and the result stays in time order.
        if (Buffer.DroppedCount != 0 && Buffer.OldestTimestamp is { } cutoff)
        {
            var older = LogHistoryFile.ReadBefore(cutoff, r => Accepts(in r));

            // The file lines come first and the buffer lines are appended after them, because the
            // buffer is newer than any of it.
            older.AddRange(lines);
            return older;
        }

        return lines;
    }
}
