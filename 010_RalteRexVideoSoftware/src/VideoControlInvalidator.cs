/*
 * Repaints all attached software video controls at about 30 frames per second from one shared
 * DispatcherTimer. Controls register when attached and unregister when detached, under a lock on
 * the list. Registering a control twice or unregistering an unknown one throws. The first
 * registration creates and starts the timer, and removing the last control stops and drops it.
 */
using Avalonia.Threading;

namespace RalteRex.Video.Software;

internal static class VideoControlInvalidator
{
    private static readonly List<SoftwareVideoControl> _videoControls = new();
    private static DispatcherTimer? _timer;

    public static void RegisterControl(SoftwareVideoControl control)
    {
        lock (_videoControls)
        {
            if (_videoControls.Contains(control))
            {
                throw new InvalidOperationException("VideoControl already registered");
            }

            _videoControls.Add(control);

            UpdateTimerState();
        }
    }

    public static void UnregisterControl(SoftwareVideoControl control)
    {
        lock (_videoControls)
        {
            if (!_videoControls.Contains(control))
            {
                throw new InvalidOperationException("VideoControl not registered");
            }

            _videoControls.Remove(control);

            UpdateTimerState();
        }
    }

    /// <summary>
    /// Called only while the list lock is held, so the count and the timer change together.
    /// </summary>
    private static void UpdateTimerState()
    {
        // Timer must be in main thread
        if (_timer == null && _videoControls.Count > 0)
        {
            // One second divided by 30 gives an interval of about 33.3 ms.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) / 30.0 };
            _timer.Tick += InvalidateControls;
            _timer.Start();
            return;
        }

        if (_timer != null && _videoControls.Count == 0)
        {
            _timer.Tick -= InvalidateControls;
            _timer.Stop();
            _timer = null;
        }
    }

    private static void InvalidateControls(object? sender, EventArgs e)
    {
        lock (_videoControls)
        {
            // Suppressed controls are still invalidated when at least one control is not; their
            // Render then returns early.
            if (_videoControls.All(v => v.IsDrawingSuppressed))
                return;

            foreach (var control in _videoControls)
            {
                control.InvalidateVisual();
            }
        }
    }
}
