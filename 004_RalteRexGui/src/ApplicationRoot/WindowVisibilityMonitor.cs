using System;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Threading;
using NLog;

namespace RalteRex.Gui.ApplicationRoot {
    /// <summary>
    /// Decides whether the main window can be seen at all, and raises HiddenChanged
    /// so live video drawing can pause while it cannot, leaving GPU capacity for
    /// whatever is actually on screen.
    ///
    /// What we watch:
    ///  * console display state -- the display being switched off;
    ///  * session state -- WTS session notifications and a query of the current
    ///    session, so a locked session or one without a client counts as hidden;
    ///  * window visibility, iconic state and cloaking (another virtual desktop);
    ///  * whether the window is on any monitor at all;
    ///  * Z-order -- whether opaque windows in front of it cover all of it.
    ///
    /// WinEvents and window messages trigger a debounced check, and a poll is the
    /// safety net behind them.
    ///
    /// If a check fails, the window is treated as visible and the video keeps
    /// drawing.
    /// </summary>
    public sealed class WindowVisibilityMonitor : IDisposable {
        private static readonly NLog.ILogger _logger =
            LogManager.GetCurrentClassLogger();

        // Flapping between the two states flashes the window; a short delay
        // before hiding is invisible to a human either way.
        private static readonly TimeSpan HideDelay = TimeSpan.FromSeconds(1.5);
        // Winevents arrive in bursts (dragging a window produces many per
        // second); evaluate once per burst.
        private static readonly TimeSpan EventDebounce = TimeSpan.FromMilliseconds(100);
        // The safety net behind the winevents and session notifications.
        private static readonly TimeSpan SafetyPoll = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Runs on the thread that calls EnumDisplayMonitors, once per monitor. data carries a
        /// GCHandle to the union region, which IsCovered frees once the enumeration returns.
        /// </summary>
        static readonly MonitorEnumProc AddMonitor =
            (monitor, hdc, ref rect, data) => {
                var union = (IntPtr) GCHandle.FromIntPtr(data).Target!;
                var monitorRegion = CreateRectRgn(rect.Left, rect.Top, rect.Right, rect.Bottom);
                // RGN_OR with the union as both source and destination grows it in place. Each
                // monitor's temporary region is deleted straight after, so enumeration leaks no
                // GDI objects.
                CombineRgn(union, union, monitorRegion, RGN_OR);
                DeleteObject(monitorRegion);
                return true;
            };

        public static bool IsHidden => _isHidden;
        public static event EventHandler<bool>? HiddenChanged;

        /// <summary>
        /// Volatile because IsHidden is static and can be read from any thread, while only the
        /// dispatcher thread writes it. All instances share it, so a second attached monitor would
        /// overwrite the state of the first.
        /// </summary>
        static volatile bool _isHidden;

        /// <summary>
        /// Monitors the window. Without a native handle the window cannot be
        /// verified as hidden, so no monitor is returned and the video keeps
        /// drawing.
        /// </summary>
        public static WindowVisibilityMonitor? TryAttach(TopLevel window) {
            if (!OperatingSystem.IsWindows() ||
                window.TryGetPlatformHandle()?.Handle is not { } handle
                || handle == IntPtr.Zero)
                return null;

            try {
                return new WindowVisibilityMonitor(window, handle);
            }
            catch (Exception exception) {
                _logger.Warn(exception,
                             "Window visibility monitor unavailable - video is drawn even while hidden");
                return null;
            }
        }

        readonly TopLevel _window;
        readonly IntPtr _hwnd;
        /// <summary>
        /// These delegates are kept in fields for the monitor's lifetime. Native code calls back
        /// through them, and a collected delegate would crash the process at the next callback.
        /// </summary>
        readonly Win32Properties.CustomWndProcHookCallback _wndProcHook;
        readonly WinEventProc _winEventProc;
        readonly IntPtr[] _winEventHooks;
        readonly IntPtr _powerNotify;
        readonly bool _sessionNotifyRegistered;
        readonly DispatcherTimer _debounce;
        readonly DispatcherTimer _hideTimer;
        readonly DispatcherTimer _poll;
        bool   _consoleDisplayOff;
        bool   _sessionUsable = true;
        string _sessionReason = "";
        DateTime? _hiddenCandidateSince;
        DateTime  _hiddenAt;
        bool   _disposed;

        const uint WM_SIZE           = 0x0005;
        const uint WM_SHOWWINDOW     = 0x0018;
        const uint WM_ACTIVATEAPP    = 0x001C;
        const uint WM_WINDOWPOSCHANGED = 0x0047;
        const uint WM_DISPLAYCHANGE  = 0x007E;
        const uint WM_POWERBROADCAST = 0x0218;
        const uint WM_WTSSESSION_CHANGE = 0x02B1;
        const int  DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        static readonly IntPtr PBT_POWERSETTINGCHANGE = new IntPtr(0x8013);
        static readonly Guid GUID_CONSOLE_DISPLAY_STATE =
            new Guid("6FE69556-704A-47A0-8F24-C28D936FDA47");
        const int NOTIFY_FOR_THIS_SESSION = 0;
        static readonly IntPtr WTS_SESSION_LOCK = new IntPtr(7);
        const int WTS_CURRENT_SESSION = -1;
        const int WTSSessionInfoEx = 25;
        const int WTSActive = 0;      // WTS_CONNECTSTATE_CLASS
        const int WTS_SESSIONSTATE_LOCK = 0;
        const int   SM_REMOTESESSION = 0x1000;
        const uint MONITOR_DEFAULTTONULL = 0;
        const uint GW_HWNDNEXT = 2;
        const int GWL_EXSTYLE = -20;
        const long WS_EX_TRANSPARENT = 0x20;
        const long WS_EX_LAYERED = 0x80000;
        const uint LWA_COLORKEY = 0x1;
        const uint LWA_ALPHA = 0x2;
        const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        const int DWMWA_CLOAKED = 14;
        const int RGN_AND = 1;
        const int RGN_OR = 2;
        const int RGN_DIFF = 4;
        const int NULLREGION = 1;
        const int ERROR = 0;
        const uint WINEVENT_OUTOFCONTEXT = 0x0000;
        const int OBJID_WINDOW = 0;
        const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
        const uint EVENT_SYSTEM_MOVESIZEEND = 0x000B;
        const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016;
        const uint EVENT_SYSTEM_MINIMIZEEND = 0x0017;
        const uint EVENT_OBJECT_DESTROY = 0x8001;
        const uint EVENT_OBJECT_REORDER = 0x8004;
        const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
        const uint EVENT_OBJECT_CLOAKED = 0x8017;
        const uint EVENT_OBJECT_UNCLOAKED = 0x8018;

        delegate bool MonitorEnumProc(IntPtr monitor, IntPtr hdc, ref RECT rect, IntPtr data);
        delegate void WinEventProc(IntPtr hook, uint evt, IntPtr hwnd, int idObject, int idChild,
                                   uint thread, uint time);

        [StructLayout(LayoutKind.Sequential)]
        struct RECT {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
            public readonly bool IsEmpty => Right <= Left || Bottom <= Top;
        }

        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern IntPtr GetTopWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr hwnd, uint cmd);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll", EntryPoint="GetWindowLongPtrW")]
        static extern IntPtr GetWindowLongPtrW(IntPtr hwnd, int index);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool GetLayeredWindowAttributes(
            IntPtr hwnd, out uint key, out byte alpha, out uint flags);
        [DllImport("user32.dll")] static extern int GetWindowRgn(IntPtr hwnd, IntPtr region);
        [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr clip, MonitorEnumProc proc,
                                               IntPtr data);
        [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
        [DllImport("user32.dll")] static extern IntPtr SetWinEventHook(
            uint min, uint max, IntPtr module, WinEventProc proc, uint process, uint thread,
            uint flags);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool UnhookWinEvent(IntPtr hook);
        [DllImport("user32.dll")] static extern IntPtr RegisterPowerSettingNotification(
            IntPtr recipient, ref Guid setting, int flags);
        [DllImport("user32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool UnregisterPowerSettingNotification(IntPtr handle);
        [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute,
                                                                          out RECT value, int size);
        [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute,
                                                                          out int value, int size);
        [DllImport("gdi32.dll")] static extern IntPtr CreateRectRgn(int left, int top, int right,
                                                                    int bottom);
        [DllImport("gdi32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool SetRectRgn(IntPtr region, int left, int top, int right, int bottom);
        [DllImport("gdi32.dll")] static extern int CombineRgn(IntPtr dest, IntPtr src1, IntPtr src2,
                                                              int mode);
        [DllImport("gdi32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool DeleteObject(IntPtr obj);
        [DllImport("wtsapi32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool WTSRegisterSessionNotification(IntPtr hwnd, int flags);
        [DllImport("wtsapi32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool WTSUnRegisterSessionNotification(IntPtr hwnd);
        [DllImport("wtsapi32.dll")] [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool WTSQuerySessionInformationW(IntPtr server, int session, int infoClass,
                                                       out IntPtr buffer, out int bytes);
        [DllImport("wtsapi32.dll")] static extern void WTSFreeMemory(IntPtr memory);

        WindowVisibilityMonitor(TopLevel window, IntPtr hwnd) {
            _window = window;
            _hwnd = hwnd;

            _debounce = new DispatcherTimer { Interval = EventDebounce };
            _debounce.Tick += (_, _) => { _debounce.Stop(); Evaluate(); };
            _hideTimer = new DispatcherTimer();
            _hideTimer.Tick += (_, _) => { _hideTimer.Stop(); Evaluate(); };
            _poll = new DispatcherTimer { Interval = SafetyPoll };
            _poll.Tick += (_, _) => Evaluate();

            _wndProcHook = WndProcHook;
            Win32Properties.AddWndProcHookCallback(window, _wndProcHook);

            _sessionNotifyRegistered = WTSRegisterSessionNotification(hwnd,
                                                                      NOTIFY_FOR_THIS_SESSION);
            RefreshSessionState();
            var consoleDisplayGuid = GUID_CONSOLE_DISPLAY_STATE;
            _powerNotify = RegisterPowerSettingNotification(hwnd, ref consoleDisplayGuid,
                                                            DEVICE_NOTIFY_WINDOW_HANDLE);
            _winEventProc = OnWinEvent;
            // Hooks are global (process 0, thread 0), since any window reordering can cover or
            // uncover this one. A failed hook is IntPtr.Zero; Dispose skips it, and the poll still
            // covers that event.
            _winEventHooks = [
                Hook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND),
                Hook(EVENT_SYSTEM_MOVESIZEEND, EVENT_SYSTEM_MOVESIZEEND),
                Hook(EVENT_SYSTEM_MINIMIZESTART, EVENT_SYSTEM_MINIMIZEEND),
                Hook(EVENT_OBJECT_DESTROY, EVENT_OBJECT_REORDER),
                Hook(EVENT_OBJECT_LOCATIONCHANGE, EVENT_OBJECT_LOCATIONCHANGE),
                Hook(EVENT_OBJECT_CLOAKED, EVENT_OBJECT_UNCLOAKED),
            ];

            // Evaluate runs once right away so the initial state is known without waiting for the
            // first poll. RefreshSessionState has already run, so a session that starts out locked
            // is seen.
            _poll.Start();
            Evaluate();
        }

        IntPtr Hook(uint min, uint max) =>
            SetWinEventHook(min, max, IntPtr.Zero, _winEventProc, 0, 0,
                            WINEVENT_OUTOFCONTEXT);

        void OnWinEvent(IntPtr hook, uint evt, IntPtr hwnd, int idObject, int idChild,
                        uint thread, uint time) {
            // Only events about a window (not about its controls) concern this one.
            if (idObject != OBJID_WINDOW || idChild != 0 || hwnd == IntPtr.Zero)
                return;
            RequestEvaluate();
        }

        IntPtr WndProcHook(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
            switch (msg) {
                case WM_WTSSESSION_CHANGE:
                    // The session is queried again first, because unlock and reconnect
                    // notifications have no branch here. A lock then overrides the query, in case
                    // it still reports the session as usable.
                    RefreshSessionState();
                    if (wParam == WTS_SESSION_LOCK) {
                        _sessionUsable = false;
                        _sessionReason = "session locked";
                    }
                    RequestEvaluate();
                    break;
                case WM_POWERBROADCAST:
                    if (wParam == PBT_POWERSETTINGCHANGE && lParam != IntPtr.Zero
                        && Marshal.PtrToStructure<Guid>(lParam) == GUID_CONSOLE_DISPLAY_STATE) {
                        // State 0 = off.
                        _consoleDisplayOff = Marshal.ReadInt32(lParam, 20) == 0;
                        RequestEvaluate();
                    }
                    break;
                case WM_SHOWWINDOW:
                case WM_SIZE:
                case WM_WINDOWPOSCHANGED:
                case WM_DISPLAYCHANGE:
                case WM_ACTIVATEAPP:
                    RequestEvaluate();
                    break;
            }
            // Returning zero with handled left false lets Avalonia process every message as usual.
            // This hook only observes.
            return IntPtr.Zero;
        }

        void RequestEvaluate() {
            // While a debounce is pending, further requests are dropped, so a burst of events
            // leads to one Evaluate 100 ms after its first event, not after its last.
            if (_disposed || _debounce.IsEnabled) return;
            _debounce.Start();
        }

        void RefreshSessionState() {
            if (!WTSQuerySessionInformationW(IntPtr.Zero, WTS_CURRENT_SESSION,
                                             WTSSessionInfoEx, out IntPtr buffer, out int bytes)) {
                // When the query fails, the session counts as usable, so the window is not hidden
                // on missing information. _sessionReason is left as it was and only read while the
                // session is unusable.
                _sessionUsable = true;
                return;
            }
            try {
                // Offsets within WTSINFOEX, which starts with Level and then, 8-byte aligned, the
                // WTSINFOEX_LEVEL1 data: SessionId at 8, SessionState at 12, SessionFlags at 16.
                const int stateOffset = 12;  // Level(4), padding(4), SessionId(4)
                // Only level 1 is understood. Any other level, or a buffer too short to hold the
                // flags, leaves the session usable.
                if (bytes < 20 || Marshal.ReadInt32(buffer, 0) != 1)
                    _sessionUsable = true;
                else {
                    var state = Marshal.ReadInt32(buffer, stateOffset);
                    // This second field is read as SessionFlags. WTS_SESSIONSTATE_LOCK is 0, so a
                    // nonzero value marks the session unlocked and zero makes it count as locked.
                    var clientSize = Marshal.ReadInt32(buffer, stateOffset + 4);
                    _sessionUsable = state == WTSActive && clientSize != 0;
                    _sessionReason = state != WTSActive
                        ? "session has no client (state " + StateName(state) + ")"
                        : "session locked";
                }
            }
            finally {
                WTSFreeMemory(buffer);
            }
        }

        static string StateName(int state) => state switch {
            0 => "active",
            1 => "connected",
            2 => "connect query",
            3 => "shadow",
            4 => "disconnected",
            5 => "idle",
            6 => "listen",
            7 => "reset",
            8 => "down",
            9 => "init",
            _ => state.ToString(),
        };

        void Evaluate() {
            // Ticks already queued by the dispatcher can still run after Dispose()
            // stopped the timers.
            if (_disposed) return;

            string? hiddenReason;
            try { hiddenReason = HiddenReason(); }
            catch (Exception exception) {
                // Never hide on inconclusive information -- see the class summary.
                _logger.Warn(exception,
                             "Window visibility check failed - treating the window as visible");
                hiddenReason = null;
            }

            var now = DateTime.UtcNow;
            if (hiddenReason is null) {
                // Any visible result cancels a pending hide. Hiding therefore needs HideDelay of
                // unbroken hidden results, while showing takes effect on the first visible result.
                _hiddenCandidateSince = null;
                if (_isHidden) {
                    _isHidden = false;
                    _logger.Info("Main window visible again after {0:0.0} s - live video drawing resumed",
                                 (now - _hiddenAt).TotalSeconds);
                    HiddenChanged?.Invoke(this, false);
                }
                return;
            }
            // Already hidden: staying hidden needs no new event, and the first hiding reason stays
            // the one logged.
            if (_isHidden) {
                return;
            }
            _hiddenCandidateSince ??= now;
            var elapsed = now - _hiddenCandidateSince.Value;
            if (elapsed < HideDelay) {
                if (!_hideTimer.IsEnabled) {
                    // The timer is set to fire just after the delay runs out. The extra 20 ms lets
                    // the next Evaluate see elapsed >= HideDelay despite timer jitter. Example: a
                    // hiding candidate first seen 0.4 s ago gives a 1.12 s interval.
                    _hideTimer.Interval = HideDelay - elapsed + TimeSpan.FromMilliseconds(20);
                    _hideTimer.Start();
                }
                return;
            }
            _isHidden = true;
            _hiddenAt = now;
            _logger.Info("Main window not visible ({0}) - live video drawing paused", hiddenReason);
            HiddenChanged?.Invoke(this, true);
        }

        /// <summary>
        /// What it consults, in increasing order of cost:
        ///  * the session is not usable -- locked, or without a client;
        ///  * the console display is off, and this is not a remote session;
        ///  * the window isn't up: hidden, iconic, cloaked, or on no monitor at all;
        ///  * it is behind other windows that cover all of it.
        /// </summary>
        /// <returns>Why the main window isn't worth drawing for, or null.</returns>
        string? HiddenReason() {
            if (!_sessionUsable)
                return _sessionReason;
            // Over a remote session, the local console display being off does not stop the remote
            // viewer from seeing the window.
            if (_consoleDisplayOff && GetSystemMetrics(SM_REMOTESESSION) == 0)
                return "display off";
            if (!IsWindowVisible(_hwnd))
                return "window hidden";
            if (IsIconic(_hwnd))
                return "minimized";
            if (IsCloaked(_hwnd))
                return "cloaked - another virtual desktop";
            if (MonitorFromWindow(_hwnd, MONITOR_DEFAULTTONULL) == IntPtr.Zero)
                return "on no monitor";
            // The foreground window is taken to be seen, which skips the costly Z-order walk in
            // the common case.
            return GetForegroundWindow() != _hwnd && IsCovered() ? "covered by other windows" : null;
        }

        /// <summary>
        /// Whether something opaque is in front of the window over all of its
        /// drawing area. With no monitor geometry the union is empty, so the whole
        /// window reads as covered -- which is right, since there is nothing to
        /// look at then either.
        /// </summary>
        bool IsCovered() {
            // If the window's own bounds are unknown or empty, the answer is not covered. This
            // keeps the rule of drawing when in doubt.
            if (!TryGetBounds(_hwnd, out var rect) || rect.IsEmpty)
                return false;

            var area = CreateRectRgn(rect.Left, rect.Top, rect.Right, rect.Bottom);
            var monitors = CreateRectRgn(0, 0, 0, 0);
            var occluder = CreateRectRgn(0, 0, 0, 0);
            try {
                var monitorsHandle = GCHandle.Alloc(monitors);
                try {
                    EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, AddMonitor,
                                        GCHandle.ToIntPtr(monitorsHandle));
                }
                finally {
                    monitorsHandle.Free();
                }
                // Off every monitor: no part of the window can be seen.
                if (CombineRgn(area, area, monitors, RGN_AND) == NULLREGION)
                    return true;

                // The walk goes from the top of the Z-order down to this window. The budget limits
                // the cost if the list is huge or cycles while windows are reordered; reaching it
                // means not covered.
                const int windowBudget = 5000;
                var seen = 0;
                for (var z = GetTopWindow(IntPtr.Zero);
                     z != IntPtr.Zero && z != _hwnd;
                     z = GetWindow(z, GW_HWNDNEXT)) {
                    if (++seen > windowBudget)
                        return false;
                    if (!CanOcclude(z))
                        continue;
                    if (!TryGetBounds(z, out var occluderRect) || occluderRect.IsEmpty)
                        continue;
                    SetRectRgn(occluder, occluderRect.Left, occluderRect.Top,
                               occluderRect.Right, occluderRect.Bottom);
                    // Each occluder removes its rectangle from what is left visible. Covered means
                    // nothing is left. Windows that are only partly covered each take part, so
                    // together they can cover everything.
                    if (CombineRgn(area, area, occluder, RGN_DIFF) == NULLREGION)
                        return true;
                }
                return false;
            }
            finally {
                DeleteObject(area);
                DeleteObject(monitors);
                DeleteObject(occluder);
            }
        }

        /// <summary>
        /// Whether a window hides what is below it: it is shown, not transparent
        /// or translucent, and has no window region of its own.
        /// </summary>
        static bool CanOcclude(IntPtr hwnd) {
            // Minimized or cloaked windows above this one draw nothing here, even when they report
            // being visible.
            if (!IsWindowVisible(hwnd) || IsIconic(hwnd) || IsCloaked(hwnd))
                return false;
            var exStyle = GetWindowLongPtrW(hwnd, GWL_EXSTYLE);

            if ((exStyle & WS_EX_TRANSPARENT) != 0)
                return false;

            if ((exStyle & WS_EX_LAYERED) != 0) {
                if (!GetLayeredWindowAttributes(hwnd, out var attributes,
                                                out var alpha, out var flags))
                    return false;
                // Color-keyed windows have see-through pixels, and alpha-blended ones below 255
                // show what is behind. Neither counts as opaque. Layered windows that draw through
                // UpdateLayeredWindow fail the query and are skipped too.
                if ((flags & LWA_COLORKEY) != 0 || ((flags & LWA_ALPHA) != 0 && alpha != 255))
                    return false;
            }
            var region = CreateRectRgn(0, 0, 0, 0);
            try {
                // A window with its own region may be shaped, so its bounding rectangle would
                // overstate what it covers. ERROR means it has no region.
                if (GetWindowRgn(hwnd, region) != ERROR)
                    return false;
            }
            finally {
                DeleteObject(region);
            }
            return true;
        }

        /// <summary>
        /// Where the window is, as DWM sees it: the extended-frame bounds are the
        /// visible rectangle and, unlike GetWindowRect, do not count DWM's
        /// invisible resize margins as part of the window. Falls back to
        /// GetWindowRect when DWM is unavailable.
        /// </summary>
        static bool TryGetBounds(IntPtr hwnd, out RECT rect) {
            // A zero HRESULT is success. On failure, rect may hold anything, and GetWindowRect
            // overwrites it.
            if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out rect,
                                      Marshal.SizeOf<RECT>()) == 0)
                return true;
            return GetWindowRect(hwnd, out rect);
        }

        /// <summary>
        /// Cloaked windows are kept by the shell but seen by nobody -- windows on
        /// other virtual desktops are cloaked, so this is also where "not on the
        /// active virtual desktop" shows up.
        /// </summary>
        static bool IsCloaked(IntPtr hwnd) =>
            DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out var cloak, sizeof(int)) == 0
            && cloak != 0;

        public void Dispose() {
            if (_disposed) return;
            _disposed = true;
            _debounce.Stop();
            _hideTimer.Stop();
            _poll.Stop();
            // Unhooking before the dispatcher timers could fire again does not stop ticks that are
            // already queued, which is why Evaluate checks _disposed.
            foreach (var hook in _winEventHooks) {
                if (hook != IntPtr.Zero)
                    UnhookWinEvent(hook);
            }
            if (_powerNotify != IntPtr.Zero)
                UnregisterPowerSettingNotification(_powerNotify);
            if (_sessionNotifyRegistered)
                WTSUnRegisterSessionNotification(_hwnd);
            // The hook is removed last, after the session and power registrations that deliver
            // messages to it.
            Win32Properties.RemoveWndProcHookCallback(_window, _wndProcHook);
            // Not waiting to be shown again: the monitor is going away.
            if (_isHidden) {
                _isHidden = false;
                HiddenChanged?.Invoke(this, false);
            }
        }
    }
}
